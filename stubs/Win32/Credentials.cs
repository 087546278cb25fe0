// Stand-in for CsWin32's Windows.Win32.Security.Credentials: the generic credential record and
// enums CredReadW / CredWriteW / CredDeleteW use (advapi32).
using Windows.Win32.Foundation;

namespace Windows.Win32.Security.Credentials;

public enum CRED_TYPE : uint
{
    CRED_TYPE_GENERIC = 1,
}

public enum CRED_PERSIST : uint
{
    CRED_PERSIST_LOCAL_MACHINE = 2,
}

public unsafe struct CREDENTIALW
{
    public uint Flags;
    public CRED_TYPE Type;
    public PWSTR TargetName;
    public PWSTR Comment;
    public global::System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
    public uint CredentialBlobSize;
    public byte* CredentialBlob;
    public CRED_PERSIST Persist;
    public uint AttributeCount;
    public void* Attributes;
    public PWSTR TargetAlias;
    public PWSTR UserName;
}
