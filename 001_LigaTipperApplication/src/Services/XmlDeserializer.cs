/*
 * Turns a Spieltag XML document into domain Match and PlayerTip lists in two stages.
 * DeserializeFromFile first binds the file to nested holder classes through XmlSerializer, with
 * every field held as a string. MapToDomainMatches and MapToDomainTips then convert that result,
 * which may be null. Each numeric field goes through ParseNullableInt, so missing or malformed
 * numbers become null instead of stopping the load. Element names that contain umlauts are bound
 * by explicit XmlElement attributes, because property names cannot contain them.
 */
using System.Xml.Serialization;
using LigaTipper.Domain.Entities;

namespace LigaTipper.Application.Services;

public static class XmlDeserializer
{
    [XmlRoot("Spieltag")]
    public class SpieltagXml
    {
        [XmlElement("Spiel")]
        public List<SpielXml>? Spiele { get; set; }
        [XmlElement("Tipps")]
        public List<TippXml>? Tipps { get; set; }
    }

    public class SpielXml
    {
        public string? Saison { get; set; }
        public string? SpieltagNr { get; set; }
        public string? SpielNr { get; set; }
        public string? Heimmannschaft { get; set; }
        [XmlElement("Auswärtsmannschaft")]
        public string? Auswaertsmannschaft { get; set; }
        public string? Heimtore { get; set; }
        [XmlElement("Auswärtstore")]
        public string? Auswaertstore { get; set; }
        [XmlElement("HPunkte")]
        public string? HPunkte { get; set; }
        [XmlElement("APunkte")]
        public string? APunkte { get; set; }
    }

    public class TippXml
    {
        public string? Saison { get; set; }
        public string? SpieltagNr { get; set; }
        public string? SpielNr { get; set; }
        public string? Mitspielername { get; set; }
        public string? MitspielerNr { get; set; }
        public string? Heimtore { get; set; }
        [XmlElement("Auswärtstore")]
        public string? Auswaertstore { get; set; }
        public string? Punkte { get; set; }
    }

    public static SpieltagXml? DeserializeFromFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("filePath required", nameof(filePath));
        if (!File.Exists(filePath)) throw new FileNotFoundException("XML file not found", filePath);

        var serializer = new XmlSerializer(typeof(SpieltagXml));
        using var fs = File.OpenRead(filePath);
        // XmlSerializer throws InvalidOperationException on malformed XML. The as cast yields null
        // when the result is not a SpieltagXml, which is why the mappers accept null.
        return serializer.Deserialize(fs) as SpieltagXml;
    }

    public static List<Match> MapToDomainMatches(SpieltagXml? spieltag)
    {
        var res = new List<Match>();
        // A null document, or one without Spiel elements, gives an empty list rather than an
        // exception.
        if (spieltag?.Spiele == null) return res;
        foreach (var s in spieltag.Spiele)
        {
            var m = new Match
            {
                MatchId = ParseNullableInt(s.SpielNr),
                MatchdayId = ParseNullableInt(s.SpieltagNr),
                HomeTeam = s.Heimmannschaft ?? string.Empty,
                AwayTeam = s.Auswaertsmannschaft ?? string.Empty,
                HomeGoals = ParseNullableInt(s.Heimtore),
                AwayGoals = ParseNullableInt(s.Auswaertstore),
                HomePoints = ParseNullableInt(s.HPunkte),
                AwayPoints = ParseNullableInt(s.APunkte)
            };
            res.Add(m);
        }
        return res;
    }

    public static List<PlayerTip> MapToDomainTips(SpieltagXml? spieltag)
    {
        var res = new List<PlayerTip>();
        // A null document, or one without Tipps elements, gives an empty list.
        if (spieltag?.Tipps == null) return res;
        foreach (var t in spieltag.Tipps)
        {
            var pt = new PlayerTip
            {
                MatchId = ParseNullableInt(t.SpielNr) ?? default,
                TipId = 0,
                PlayerId = ParseNullableInt(t.MitspielerNr) ?? default,
                HomeGoals = ParseNullableInt(t.Heimtore),
                AwayGoals = ParseNullableInt(t.Auswaertstore),
                Points = ParseNullableInt(t.Punkte)
            };
            res.Add(pt);
        }
        return res;
    }

    private static int? ParseNullableInt(string? value)
    {
        // int.TryParse fails on null, empty, non-numeric or out-of-range text. For example, "3"
        // gives 3, while "" and "99999999999" give null.
        if (int.TryParse(value, out var i)) return i;
        return null;
    }
}
