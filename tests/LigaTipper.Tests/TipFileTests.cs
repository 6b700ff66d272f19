/*
 * Tests XmlDeserializer on a tip file written to a temporary path. The file has one Spieltag root
 * holding Spiel and Tipps elements, is read with DeserializeFromFile, and is mapped to domain
 * matches and tips. The finally block deletes the file even when an assertion fails.
 */
using LigaTipper.Application.Services;
using Xunit;

namespace LigaTipper.Tests;

/// <summary>Tip files as the tip page writes and reads them.</summary>
public class TipFileTests
{
    [Fact]
    public void TipFile_ReadsMatchesAndTips_BlankAndBadNumbersAsNull()
    {
        // The shape TipViewModel.ExportMatchdayAsync writes; empty elements stand for null values.
        const string xml = """
            <?xml version="1.0" encoding="utf-8"?>
            <Spieltag>
              <Spiel>
                <Saison>2026/2027</Saison>
                <SpieltagNr>1</SpieltagNr>
                <SpielNr>11</SpielNr>
                <Heimmannschaft>FC Bayern München</Heimmannschaft>
                <Auswärtsmannschaft>1. FC Köln</Auswärtsmannschaft>
                <Heimtore>2</Heimtore>
                <Auswärtstore>1</Auswärtstore>
                <HPunkte>3</HPunkte>
                <APunkte>0</APunkte>
              </Spiel>
              <Spiel>
                <Saison>2026/2027</Saison>
                <SpieltagNr>1</SpieltagNr>
                <SpielNr>12</SpielNr>
                <Heimmannschaft>Hamburger SV</Heimmannschaft>
                <Auswärtsmannschaft>Borussia Dortmund</Auswärtsmannschaft>
                <Heimtore />
                <Auswärtstore />
                <HPunkte />
                <APunkte />
              </Spiel>
              <Tipps>
                <Saison>2026/2027</Saison>
                <SpieltagNr>1</SpieltagNr>
                <SpielNr>11</SpielNr>
                <Mitspielername>Anna</Mitspielername>
                <MitspielerNr>1</MitspielerNr>
                <Heimtore>2</Heimtore>
                <Auswärtstore>1</Auswärtstore>
                <Punkte>5</Punkte>
              </Tipps>
              <Tipps>
                <Saison>2026/2027</Saison>
                <SpieltagNr>1</SpieltagNr>
                <SpielNr>12</SpielNr>
                <Mitspielername>Anna</Mitspielername>
                <MitspielerNr>1</MitspielerNr>
                <Heimtore>x</Heimtore>
                <Auswärtstore>1.5</Auswärtstore>
                <Punkte />
              </Tipps>
            </Spieltag>
            """;
        // The XML is written to disk because DeserializeFromFile takes a path.
        var path = Path.Combine(Path.GetTempPath(), $"ligatipper-tips-{Guid.NewGuid():N}.xml");
        File.WriteAllText(path, xml);
        try
        {
            var file = XmlDeserializer.DeserializeFromFile(path);

            var matches = XmlDeserializer.MapToDomainMatches(file);
            // Match 12's empty goal and point elements map to null, while filled ones map to their
            // integers.
            Assert.Equal(new (int?, int?, string?, string?, int?, int?, int?, int?)[]
            {
                (11, 1, "FC Bayern München", "1. FC Köln", 2, 1, 3, 0),
                (12, 1, "Hamburger SV", "Borussia Dortmund", null, null, null, null)
            }, matches.Select(m => (m.MatchId, m.MatchdayId, m.HomeTeam, m.AwayTeam, m.HomeGoals, m.AwayGoals, m.HomePoints, m.AwayPoints)));

            var tips = XmlDeserializer.MapToDomainTips(file);
            // Match 12's tip has "x" and "1.5" for goals, and neither is an integer, so both map
            // to null like the empty Punkte; PlayerId comes from MitspielerNr.
            Assert.Equal(new (int, int, int?, int?, int?)[] { (11, 1, 2, 1, 5), (12, 1, null, null, null) },
                tips.Select(t => (t.MatchId, t.PlayerId, t.HomeGoals, t.AwayGoals, t.Points)));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
