/*
 * Checks the helper rules that the collectors depend on, each against fixed inputs. These rules
 * cover time-window matching, lookups of JSON keys at any depth, APIClient failures that return
 * results instead of throwing, Thor scheduling by type and date range, sigcheck result caching,
 * and version and Unix-time conversion. Tests that need the harness call Agent.Init themselves,
 * because this class has no constructor.
 */
using System;
using System.IO;
using App.Json;
using Newtonsoft.Json.Linq;
using SelbeRia;
using SelbeRia.Collections;
using SelbeRia.Helpers;
using Xunit;

namespace SelbeRia.Tests
{
    /// <summary>
    /// The rules the jobs rest on: time windows, JSON look-ups, API errors, the Thor window, the sigcheck cache.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void MatchIntervalWindows()
        {
            DateTime at = new DateTime(2026, 12, 19, 10, 30, 0);
            Assert.True(at.MatchInterval("09:00-11:00"));
            Assert.False(at.MatchInterval("11:00-12:00"));
            // The start is inclusive and the end is exclusive: 10:30 matches 09:00-11:00 but not
            // 09:00-10:30.
            Assert.False(at.MatchInterval("09:00-10:30"));
            // A window whose end is earlier than its start wraps past midnight, so 22:00-02:00
            // covers 23:30 and 01:00 but not 03:00.
            Assert.True(new DateTime(2026, 12, 19, 23, 30, 0).MatchInterval("22:00-02:00"));
            Assert.True(new DateTime(2026, 12, 19, 1, 0, 0).MatchInterval("22:00-02:00"));
            Assert.False(new DateTime(2026, 12, 19, 3, 0, 0).MatchInterval("22:00-02:00"));
            // Lists separated by commas match if any window matches, and spaces after a comma are
            // allowed.
            Assert.True(at.MatchInterval("01:00-02:00, 10:00-11:00"));
            Assert.False(at.MatchInterval("01:00-02:00,03:00-04:00"));
            // Null, empty, malformed and zero-length windows never match.
            Assert.False(at.MatchInterval(null));
            Assert.False(at.MatchInterval(""));
            Assert.False(at.MatchInterval("09-11"));
            Assert.False(at.MatchInterval("aa:bb-cc:dd"));
            Assert.False(at.MatchInterval("10:00-10:00"));
        }

        [Fact]
        public void JsonLookupsSearchNestedObjects()
        {
            JObject o = JObject.Parse("{\"a\":{\"b\":{\"name\":\"deep\",\"sched\":{\"interval\":\"5\"}}},\"blank\":\"  \",\"num\":3,\"files\":\"text\"}");
            // GetStringValue finds name two levels deep. Whitespace-only and numeric values come
            // back as null.
            Assert.Equal("deep", o.GetStringValue("name"));
            Assert.Equal("5", o.GetNestedObject("sched").GetStringValue("interval"));
            Assert.Null(o.GetStringValue("blank"));
            Assert.Null(o.GetStringValue("num"));
            Assert.Null(o.GetStringValue("missing"));
            // A key holding a string, not an object, gives null from GetNestedObject.
            Assert.Null(o.GetNestedObject("files"));
            Assert.Null(o.GetNestedObject("missing"));
        }

        [Fact]
        public void ApiClientFailuresDoNotThrow()
        {
            // Port 1 refuses the connection. The call reports failure with a non-empty Raw text
            // instead of throwing.
            ApiResult refused = new APIClient("http://127.0.0.1:1/").Call(new JObject { { "Action", "x" } });
            Assert.False(refused.Success);
            Assert.False(string.IsNullOrEmpty(refused.Raw));
            Assert.False(new APIClient(null).Call(new JObject()).Success);
            Assert.Null(APIClient.DownloadString("http://127.0.0.1:1/ip"));
            // Agent.Api is only usable after Init.
            Agent.Init();
            Assert.Null(APIClient.DownloadBytes(Agent.Api.Url + "no/such/file"));
            // An action with no canned response still succeeds, with an empty Result.
            ApiResult ok = new APIClient(Agent.Api.Url).Call(new JObject { { "Action", "unknown-kind" } });
            Assert.True(ok.Success);
            Assert.Equal("", ok.Result);
        }

        [Fact]
        public void ThorRunsOnlyInItsDateWindowAndFrequency()
        {
            Agent.Init();
            Agent.ClearRequests();
            JObject row = (JObject)JObject.Parse(File.ReadAllText(Path.Combine(Agent.Data, "responses.json")))["get-thor-analysis"][0];
            string[][] cases =
            {
                new[] { "always", "20000101-20991231", "1" },
                new[] { "daily", "20000101-20991231", "0" },
                new[] { "monthly", "20000101-20991231", "0" },
                new[] { "always", "20000101-20010101", "0" },
                new[] { "always", "2000", "0" },
                new[] { "weekly", "20000101-20991231", "0" },
            };
            // Only the "always" type with a date range covering now fetches details. Daily,
            // monthly, weekly, an expired range and the malformed "2000" fetch nothing.
            foreach (string[] c in cases)
            {
                row["version_log"] = new JObject { { "type", c[0] }, { "data", c[1] } };
                Agent.SetResponse("get-thor-analysis", new JArray(row));
                // The request file is cleared for each case, so every count belongs to that case
                // alone.
                File.Delete(Agent.Api.RequestsFile);
                new ThorAnalysisCollector().ThreadCollection();
                Assert.Equal(int.Parse(c[2]), Agent.Requests("get-thor-analysis-detail").Count);
            }
        }

        [Fact]
        public void SigcheckResultIsCached()
        {
            Agent.Init();
            string file = Path.Combine(Agent.Root, "cached, signed.txt");
            Assert.Null(SigCheckHelper.GetSigcheckResultFromCache(file));
            // A GUID makes the content unique, so no cached result can exist for it yet.
            File.WriteAllText(file, "signed? " + Guid.NewGuid());
            JObject first = SigCheckHelper.GetSigcheckResultFromCache(file);
            Assert.Equal("Unsigned", first["Verified"].ToString());
            string sigcheck = Path.Combine(Agent.Install, "sigcheck.exe");
            // With sigcheck.exe moved away, a cached lookup must still return the same result,
            // while an uncached file gives null. The finally block puts the executable back.
            File.Move(sigcheck, sigcheck + ".away");
            try
            {
                Assert.Equal(first.ToString(), SigCheckHelper.GetSigcheckResultFromCache(file).ToString());
                File.WriteAllText(file + ".new", "not looked up yet");
                Assert.Null(SigCheckHelper.GetSigcheckResultFromCache(file + ".new"));
            }
            finally
            {
                File.Move(sigcheck + ".away", sigcheck);
            }
        }

        [Fact]
        public void VersionsAndUnixTimesCountEveryPart()
        {
            // Every version part counts: 1.2 is below 1.2.1, but 1.2.1 meets 1.2.
            Assert.False(VersionHelper.IsOK("1.2", "1.2.1"));
            Assert.True(VersionHelper.IsOK("1.2.1", "1.2"));
            Assert.Equal(0, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToUnixUTCTime());
            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc), 0L.FromUnixUTCToUTC());
        }
    }
}
