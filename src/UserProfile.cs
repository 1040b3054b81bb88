using System.Net.Mail;

namespace BrowserSeguro;

internal sealed class UserProfile
{
    internal static readonly string[] Colors = ["#2563EB", "#7C3AED", "#DB2777", "#DC2626", "#D97706", "#059669"];

    public string Name { get; set; } = "Usuário";
    public string Email { get; set; } = "";
    public int Color { get; set; }

    // Computed from Name, so it is never stored and stays right after deserialisation.
    public string Initials
    {
        get
        {
            var words = Name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (words.Length == 0) return "";
            var initials = words.Length == 1 ? words[0][..1] : words[0][..1] + words[^1][..1];
            return initials.ToUpperInvariant();
        }
    }

    /// <summary>
    /// Corrects a profile read from disk or typed in the editor: an e-mail that is not exactly one
    /// valid address is emptied, which callers treat as invalid input.
    /// </summary>
    internal void Validate()
    {
        Name = (Name ?? "").Trim();
        if (Name.Length > 60) Name = Name[..60].TrimEnd();
        if (Name.Length == 0) Name = "Usuário";
        Email = (Email ?? "").Trim();
        if (Email.Length > 254 || !MailAddress.TryCreate(Email, out var address) || address.Address != Email) Email = "";
        Color = Math.Clamp(Color, 0, Colors.Length - 1);
    }
}
