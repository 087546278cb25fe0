using System.Globalization;

namespace ValneLio.Core.CompanionService;

/// <summary>
/// The code field is hyphenated <c>XXXX-XXXX</c>.
/// </summary>
public static class CompanionCodeFormat
{
	public const int BodyLength = 8;
	public const int CodeLength = 9;
	public const string Placeholder = "XXXX-XXXX";

	// Crockford-style: no I, L, O, U, so a read-aloud code cannot be misheard.
	const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

	/// <summary>
	/// Keeps only legal characters, folds <c>I</c>/<c>L</c> to 1 and <c>O</c> to 0,
	/// and caps at eight. <c>O</c>/<c>I</c>/<c>L</c> are accepted because someone
	/// reading a code aloud may say them and mean a 0 or 1; they are never
	/// <i>shown</i>.
	/// </summary>
	public static string Body(string? raw)
	{
		var body = new System.Text.StringBuilder(BodyLength);
		// Invariant upper-casing accepts lowercase input the same way in every culture.
		foreach (var c in (raw ?? "").ToUpperInvariant())
		{
			// Folding runs before the alphabet check because I, L and O are not in it; U and
			// separators are dropped. For example, "o1l-ii" gives "01111".
			var mapped = c switch { 'I' or 'L' => '1', 'O' => '0', _ => c };
			if (!Alphabet.Contains(mapped)) continue;
			body.Append(mapped);
			// Characters past the eighth are ignored.
			if (body.Length == BodyLength) break;
		}
		return body.ToString();
	}

	/// <summary>
	/// Partial input is grouped as typed: "abc" gives "ABC", "abcde" gives "ABCD-E".
	/// </summary>
	public static string Editable(string? raw) => Grouped(Body(raw));

	/// <summary>The normalized, grouped code once all eight characters are present; otherwise null.</summary>
	public static string? FullCode(string? editable)
	{
		var body = Body(editable);
		return body.Length == BodyLength ? Grouped(body) : null;
	}

	static string Grouped(string body) =>
		body.Length <= 4 ? body : $"{body[..4]}-{body[4..]}";
}

/// <summary>
/// The user-visible words for platform surfaces. Transport
/// internals, verifier names, and session keys belong exclusively in the logs.
/// </summary>
public static class CompanionPairingCopy
{
	public const string Eyebrow = "Companion device";
	public const string Restoring = "Checking for a paired phone…";
	public const string IdlePrompt =
		"Open ValneLio Companion on your phone and type the code it shows.";
	public const string CodeCaution =
		"Only type a code shown on your own phone. Whoever's phone shows this code will receive your answers.";
	public const string CodeInfo =
		$"{IdlePrompt} {CodeCaution}";
	public const string CodeFieldLabel = "Pairing code";
	public const string Pair = "Pair";
	public const string Pairing = "Pairing";
	public const string WrongCode =
		"That code didn't work. Check your phone and try again.";
	public static string RateLimited(int seconds) =>
		"Too many tries. Try again in " + ClockText(seconds) + ".";
	public static string SpokenRateLimited(int seconds) => "Too many tries. " + SpokenWait(seconds) + ".";
	public static string SpokenWait(int seconds)
	{
		if (seconds < 60) return "Try again in " + SpokenDuration(seconds);
		// From 60 seconds up, the wait rounds up to whole minutes: 61 gives "2 minutes", 120 gives
		// "2 minutes".
		int minutes = (int)Math.Ceiling(seconds / 60.0);
		return $"Try again in {minutes} minute" + (minutes == 1 ? "" : "s");
	}

	static string SpokenDuration(int seconds)
	{
		static string Unit(int n, string name) => $"{n} {name}" + (n == 1 ? "" : "s");
		// Negative input becomes "0 seconds". SpokenWait sends only values under 60 here, so only
		// the seconds branch is reached from it.
		int s = Math.Max(0, seconds), m = s / 60, r = s % 60;
		if (m == 0) return Unit(r, "second");
		if (r == 0) return Unit(m, "minute");
		return Unit(m, "minute") + " " + Unit(r, "second");
	}
	public static string ClockText(int seconds)
	{
		// 125 gives "2:05" and negative gives "0:00". The invariant culture keeps the digits
		// fixed.
		int s = Math.Max(0, seconds);
		return (s / 60).ToString(CultureInfo.InvariantCulture) + ":" +
			(s % 60).ToString("00", CultureInfo.InvariantCulture);
	}
	public const string Cancel = "Cancel";
	public const string Confirm = "Confirm";
	public static string DisconnectingLabel(string name) => "Disconnecting " + name;
	public static string ConnectedTo(string name) => "Connected to " + name;
	public static string DisconnectLabel(string name) => "Disconnect " + name;
	public static string ConfirmDisconnectLabel(string name) => "Confirm disconnecting " + name;
	public static string CancelDisconnectLabel(string name) => "Cancel disconnecting " + name;
	public static string Disconnected(string name) => name + " disconnected";
	public const string StatusConnected = "Phone connected";
	public const string StatusDisconnected = "No phone paired";
	public const string Connected = "Connected";
	public const string AwaitingPickup =
		"Waiting for your phone to finish connecting…";
	public const string OnlyOne =
		"Only one phone can be connected at a time. Disconnect it to pair a different one.";
	public const string DisconnectFailed =
		"Couldn't disconnect. Check your connection and try again.";
	public const string Retry = "Try again";
	public const string Unavailable =
		"ValneLio couldn't reach the service. Check your connection and try again.";
	public const string SignedOut = "Sign in again to pair a phone.";
	public const string KeyStore =
		"ValneLio couldn't use Windows Credential Manager to set up pairing. Try again.";

	/// <summary>Fixed relative bands. Absolute timestamps on a roster row go stale the instant you look away.</summary>
	public static string Presence(DateTimeOffset? lastSeenAt, DateTimeOffset now)
	{
		if (lastSeenAt is not { } seenAt) return Connected;
		var age = now - seenAt;
		var seconds = age.TotalSeconds;
		// Under five minutes, including a lastSeenAt later than now, counts as connected.
		if (seconds < 300) return Connected;
		// Values are truncated: 330 s gives "5 min", 7199 s gives "1 hr".
		if (seconds < 60 * 60) return $"Last seen {(int)(seconds / 60)} min ago";
		var hours = seconds / 3600.0;
		if (hours < 24) return $"Last seen {(int)hours} hr ago";
		var days = hours / 24.0;
		// 24 to under 48 hours reads "1 day"; from there days are truncated, so 60 hours gives "2
		// days".
		return days >= 2 ? $"Last seen {(int)days} days ago" : "Last seen 1 day ago";
	}
}
