/*
 * Tests a helper's JSON reader and writer, the Args readers that take typed values from a parsed
 * object, Dispatcher's error reply and Input's key-code checks, each class on one part alone.
 */
using System;
using System.Collections.Generic;
using WorkforceHelper;
using Xunit;

namespace Tests
{
    public class DispatcherTests
    {
        [Fact]
        public void FailCapsTheMessage()
        {
            // A 700-character message comes back in an error object with code internal, cut to 600
            // characters.
            var error = (Dictionary<string, object>)((Dictionary<string, object>)Json.Parse(
                Dispatcher.Fail(null, null, new string('x', 700))))["error"];
            Assert.Equal("internal", error["code"]);
            Assert.Equal(600, ((string)error["message"]).Length);
        }
    }

    public class JsonTests
    {
        [Fact]
        public void ParseReadsEveryKind()
        {
            var map = (Dictionary<string, object>)Json.Parse(" {\"a\":[1,-2.5e1,true,false,null],\"s\":\"q\\\"\\u00e9\\n\",\"o\":{}} ");
            Assert.Equal(new List<object> { 1.0, -25.0, true, false, null }, map["a"]);
            Assert.Equal("q\"\u00e9\n", map["s"]);
            Assert.Empty((Dictionary<string, object>)map["o"]);
        }

        [Theory]
        [InlineData("")]
        [InlineData("{\"a\":1,}")]
        [InlineData("[1 2]")]
        [InlineData("01")]
        [InlineData("1.")]
        [InlineData("1e999")]
        [InlineData("\"open")]
        [InlineData("\"tab\there\"")]
        [InlineData("\"\\x\"")]
        [InlineData("tru")]
        [InlineData("{} x")]
        public void ParseThrowsOnMalformedText(string text)
        {
            // The reader is strict: a trailing or missing comma, a leading zero, a bare point, an
            // out-of-range exponent, an unclosed string, a raw tab, an unknown escape, a partial
            // literal and trailing text each throw.
            Assert.Throws<FormatException>(() => Json.Parse(text));
        }

        [Fact]
        public void WriteIsOneInvariantLine()
        {
            var map = new Dictionary<string, object>();
            map["n"] = new List<object> { 1, 2L, 0.5, double.NaN };
            map["s"] = "a\"b\\c\nd\u0001\u2028";
            map["b"] = false;
            map["z"] = null;
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Culture-aware formatting under de-DE would write 0.5 as 0,5, so this checks the
            // writer's output is invariant; the finally restores the thread's culture for later
            // tests.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.Equal("{\"n\":[1,2,0.5,null],\"s\":\"a\\\"b\\\\c\\nd\\u0001\\u2028\",\"b\":false,\"z\":null}", Json.Write(map));
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        }
    }

    public class ArgsTests
    {
        [Fact]
        public void ReadsFallBackOnMissingOrMistypedValues()
        {
            var a = (Dictionary<string, object>)Json.Parse("{\"n\":2.6,\"s\":\"t\",\"z\":null,\"big\":1e12}");
            // Int rounds 2.6 to 3 and caps 1e12 at int.MaxValue; mistyped or null values fall back
            // to the default, while ReqInt throws bad_request instead.
            Assert.Equal(3, Args.Int(a, "n", 0));
            Assert.Equal(5, Args.Int(a, "s", 5));
            Assert.Equal(int.MaxValue, Args.Int(a, "big", 0));
            Assert.Equal("d", Args.Str(a, "n", "d"));
            Assert.False(Args.Has(a, "z"));
            Assert.Null(Args.Obj(a, "s"));
            Assert.Equal("bad_request", Assert.Throws<HelperException>(() => Args.ReqInt(a, "s")).Code);
            Assert.Equal(3, Args.ReqInt(a, "n"));
        }

        [Fact]
        public void ClampAndClipBound()
        {
            Assert.Equal(50, Args.Clamp(80, -50, 50));
            Assert.Equal(-50, Args.Clamp(-80, -50, 50));
            Assert.Equal("", Args.Clip(null, 5));
            Assert.Equal("ab", Args.Clip("abc", 2));
            // Clip does not split a surrogate pair: "a" plus a two-unit character, cut to two
            // UTF-16 units, leaves just "a".
            Assert.Equal("a", Args.Clip("a\ud83d\ude00", 2));
        }
    }

    public class InputTests
    {
        [Fact]
        public void ChordRefusesCodesOutsideOneTo254BeforePressingAny()
        {
            // An empty list is refused, and so is a valid 17 followed by 0, 255, a fraction or a
            // string, each with bad_request.
            Assert.Equal("bad_request", Assert.Throws<HelperException>(() => Input.Chord(new List<object>(), 1, 0)).Code);
            foreach (object code in new object[] { 0.0, 255.0, 17.5, "17" })
                Assert.Equal("bad_request", Assert.Throws<HelperException>(
                    () => Input.Chord(new List<object> { 17.0, code }, 1, 0)).Code);
        }
    }
}
