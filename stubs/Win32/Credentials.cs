// Stand-in for CsWin32's Windows.Win32.Security.Credentials: the generic credential record and
// enums CredReadW / CredWriteW / CredDeleteW use (advapi32).
using Windows.Win32.Foundation;

namespace Windows.Win32.Security.Credentials;

public enum CRED_TYPE : uint
{
    CRED_TYPE_GENERIC = 1,
    CRED_TYPE_DOMAIN_PASSWORD = 2,
}

public enum CRED_PERSIST : uint
{
    CRED_PERSIST_NONE = 0,
    CRED_PERSIST_SESSION = 1,
    CRED_PERSIST_LOCAL_MACHINE = 2,
    CRED_PERSIST_ENTERPRISE = 3,
}

[Flags]
public enum CRED_FLAGS : uint
{
    None = 0,
}

public unsafe struct CREDENTIALW
{
    public CRED_FLAGS Flags;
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
