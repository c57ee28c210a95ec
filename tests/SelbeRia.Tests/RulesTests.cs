using System;
using System.IO;
using App.Json;
using App.Text;
using Newtonsoft.Json.Linq;
using SelbeRia;
using Xunit;

namespace SelbeRia.Tests
{
    /// <summary>
    /// The rules the jobs rest on: time windows, JSON look-ups, settings encryption, API errors, text helpers.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void MatchIntervalWindows()
        {
            DateTime at = new DateTime(2026, 12, 19, 10, 30, 0);
            Assert.True(at.MatchInterval("09:00-11:00"));
            Assert.False(at.MatchInterval("11:00-12:00"));
            Assert.False(at.MatchInterval("09:00-10:30"));
            Assert.True(new DateTime(2026, 12, 19, 23, 30, 0).MatchInterval("22:00-02:00"));
            Assert.True(new DateTime(2026, 12, 19, 1, 0, 0).MatchInterval("22:00-02:00"));
            Assert.False(new DateTime(2026, 12, 19, 3, 0, 0).MatchInterval("22:00-02:00"));
            Assert.True(at.MatchInterval("01:00-02:00, 10:00-11:00"));
            Assert.False(at.MatchInterval("01:00-02:00,03:00-04:00"));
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
            Assert.Equal("deep", o.GetStringValue("name"));
            Assert.Equal("5", o.GetNestedObject("sched").GetStringValue("interval"));
            Assert.Null(o.GetStringValue("blank"));
            Assert.Null(o.GetStringValue("num"));
            Assert.Null(o.GetStringValue("missing"));
            Assert.Null(o.GetNestedObject("files"));
            Assert.Null(o.GetNestedObject("missing"));
        }

        [Fact]
        public void SettingsRoundTripThroughCrypto()
        {
            Agent.Init();
            JObject settings = Agent.Settings(Agent.Install);
            settings["roundtrip"] = "value ü";
            Agent.WriteSettings(settings);
            Assert.NotEqual(settings.ToString(), File.ReadAllText(Path.Combine(Agent.Install, "conf.dat")));
            Assert.Equal("value ü", SettingsProvider.GetInstance().GetSetting("roundtrip"));
            Assert.Equal("device-0001", SettingsProvider.GetInstance().GetDeviceGuid());
            Assert.Throws<FormatException>(() => Crypto.Decrypt("not base64!"));
        }

        [Fact]
        public void ApiClientFailuresDoNotThrow()
        {
            ApiResult refused = new APIClient("http://127.0.0.1:1/").Call(new JObject { { "Action", "x" } });
            Assert.False(refused.Success);
            Assert.False(string.IsNullOrEmpty(refused.Raw));
            Assert.False(new APIClient(null).Call(new JObject()).Success);
            Assert.Null(APIClient.DownloadString("http://127.0.0.1:1/ip"));
            Agent.Init();
            Assert.Null(APIClient.DownloadBytes(Agent.Api.Url + "no/such/file"));
            ApiResult ok = new APIClient(Agent.Api.Url).Call(new JObject { { "Action", "unknown-kind" } });
            Assert.True(ok.Success);
            Assert.Equal("", ok.Result);
        }

        [Fact]
        public void StringHelperNormalizes()
        {
            Assert.True(StringHelper.IsNullOrBlank(null));
            Assert.True(StringHelper.IsNullOrBlank(" \t"));
            Assert.False(StringHelper.IsNullOrBlank(" a "));
            Assert.Null(StringHelper.Normalize("   ", true));
            Assert.Equal("AB12", StringHelper.Normalize(" AB12 ", false));
            Assert.Equal("ab12", StringHelper.Normalize(" AB12 ", true));
        }
    }
}
