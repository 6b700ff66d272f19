namespace LigaTipper.Application.Configuration;

/// <summary>
/// An unset string stays null, an unset int is 0 and the bool is false.
/// </summary>
public class AppConfig
{
    public int PlayersPerRow { get; set; }
    public string? TipperColor { get; set; }
    public bool SpecialFontSize { get; set; }
    public int Spieltag { get; set; }
    public string? Season { get; set; }
    public string? MailAdress { get; set; }
    public string? HtmlStartPage { get; set; }
    public string? ImageStartPage { get; set; }
    public string? Tipper { get; set; }
    public string? MainBackColor { get; set; }
    public string? ColorSchema { get; set; }
    public string? MainBackColorWPF { get; set; }
    /// <summary>Address of the league data server without a trailing slash, e.g. https://www.matchdata.example.</summary>
    public string? LeagueServerUrl { get; set; }
    /// <summary>Address of the update server without a trailing slash, e.g. https://updates.example.</summary>
    public string? UpdateServerUrl { get; set; }
}
