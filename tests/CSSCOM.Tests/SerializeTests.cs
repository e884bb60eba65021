/*
 * Checks STLittleSerialize: typed round trips through JSON or XML with a header that names format
 * and type, partial updates of members from JSON or name/value pairs, copying members between
 * objects by name, reflection get/set, type lookup and JSON string escaping. Item (data contract),
 * Plain (plain properties, a DateTime and a public field) and ReadOnlyName (getter-only Name)
 * supply the shapes these paths must handle. Methods that return bool give true only when every
 * given member was applied, and the tests check that matching members are still set when the
 * result is false.
 */
using System;
using System.Runtime.Serialization;
using Selronix.RestCom;
using Xunit;

namespace CSSCOM.Tests
{
    /// <summary>
    /// Data-contract type for round trips, also used by the dump test in the engine tests.
    /// </summary>
    [DataContract]
    public class Item
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public int Count { get; set; }
    }

    public class Plain
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public DateTime When { get; set; }
        /// <summary>
        /// A field, not a property, so SetValueToObject and GetValueFromObject must handle fields
        /// too.
        /// </summary>
        public int Field;
    }

    public class ReadOnlyName
    {
        /// <summary>
        /// No setter: copying Name into this type must fail while Count is still copied.
        /// </summary>
        public string Name { get { return "fixed"; } }
        public int Count { get; set; }
    }

    public class SerializeTests
    {
        [Theory]
        [InlineData("JSON")]
        [InlineData("XML")]
        public void SerializeKeepsTypeHeaderAndRoundTrips(string format)
        {
            // Quotes, slashes, '@', '=' and '>' in the name check that escaping survives both
            // formats.
            string text = STLittleSerialize.Serialize(new Item { Name = "a@=>b\"/", Count = 3 }, format);
            // Even XML output carries this JSON-style header with the format name.
            Assert.Contains("\"Format\":\"" + format + "\"", text);
            var back = Assert.IsType<Item>(STLittleSerialize.Deserialize(text));
            Assert.Equal("a@=>b\"/", back.Name);
            Assert.Equal(3, back.Count);
            var when = new DateTime(2020, 1, 2, 3, 4, 5);
            // A fixed DateTime must round trip unchanged in both formats, on a class with no
            // data-contract attributes.
            Assert.Equal(when, Assert.IsType<Plain>(STLittleSerialize.Deserialize(STLittleSerialize.Serialize(new Plain { When = when }, format))).When);
        }

        [Fact]
        public void SerializeRejectsUnknownFormatAndType()
        {
            Assert.Throws<ArgumentException>(() => STLittleSerialize.Serialize(new Item(), "YAML"));
            // Replacing the type name in the header makes the type unresolvable, which throws;
            // text with no header returns null.
            string text = STLittleSerialize.Serialize(new Item(), "JSON").Replace(typeof(Item).FullName, "No.Such.Type");
            Assert.Throws<ArgumentException>(() => STLittleSerialize.Deserialize(text));
            Assert.Null(STLittleSerialize.Deserialize("{}"));
        }

        [Fact]
        public void SetObjPropertyFromJSONSetsKnownAndReportsUnknown()
        {
            var plain = new Plain();
            // Name and Count are set, with "5" converted to int, but the unknown key makes the
            // result false.
            Assert.False(STLittleSerialize.SetObjPropertyFromJSON(plain, "{\"Name\":\"x\",\"Unknown\":1,\"Count\":\"5\"}"));
            Assert.Equal("x", plain.Name);
            Assert.Equal(5, plain.Count);
            Assert.True(STLittleSerialize.SetObjPropertyFromJSON(plain, "{\"When\":\"2020-01-02\"}"));
            Assert.Equal(new DateTime(2020, 1, 2), plain.When);
            // Null clears a reference member and counts as success.
            Assert.True(STLittleSerialize.SetObjPropertyFromJSON(plain, "{\"Name\":null}"));
            Assert.Null(plain.Name);
            // Text that isn't JSON returns false; with the third argument true, an unknown key
            // throws instead of returning false.
            Assert.False(STLittleSerialize.SetObjPropertyFromJSON(plain, "not json"));
            Assert.Throws<InvalidOperationException>(() => STLittleSerialize.SetObjPropertyFromJSON(plain, "{\"Unknown\":1}", true));
        }

        [Fact]
        public void SetExtraPropertyTakesPairsOrJSON()
        {
            var plain = new Plain();
            // Arguments are name/value pairs: the unknown "Nope" makes the result false while the
            // others are set, and "7" becomes 7.
            Assert.False(STLittleSerialize.SetExtraProperty(plain, "Name", "y", "Nope", 1, "Count", "7"));
            Assert.Equal("y", plain.Name);
            Assert.Equal(7, plain.Count);
            // A name with no value returns false, while a single JSON object sets its members.
            Assert.False(STLittleSerialize.SetExtraProperty(plain, "Name"));
            Assert.True(STLittleSerialize.SetExtraProperty(plain, "Name", null));
            Assert.Null(plain.Name);
            Assert.True(STLittleSerialize.SetExtraProperty(plain, "{\"Name\":\"z\"}"));
            Assert.Equal("z", plain.Name);
        }

        [Fact]
        public void CloneObjectPropertyCopiesMatchingNames()
        {
            var plain = new Plain();
            // Item into Plain gives true; Plain into Item gives false because Item lacks some of
            // Plain's members, yet the matching Name is still copied.
            Assert.True(STLittleSerialize.CloneObjectProperty(new Item { Name = "n", Count = 2 }, plain));
            Assert.Equal("n", plain.Name);
            Assert.Equal(2, plain.Count);
            var item = new Item();
            Assert.False(STLittleSerialize.CloneObjectProperty(new Plain { Name = "m" }, item));
            Assert.Equal("m", item.Name);
            var readOnly = new ReadOnlyName();
            // The getter-only Name can't be set, giving false, while Count is copied.
            Assert.False(STLittleSerialize.CloneObjectProperty(new Item { Name = "r", Count = 6 }, readOnly));
            Assert.Equal(6, readOnly.Count);
        }

        [Fact]
        public void ArraysMembersAndTypes()
        {
            // An array is wrapped under a "param" key; passing true drops the outer braces.
            Assert.Equal("{\"param\":[\"a\",\"b\"]}", STLittleSerialize.SerializeJSON(new[] { "a", "b" }, false));
            Assert.Equal("\"param\":[\"a\",\"b\"]", STLittleSerialize.SerializeJSON(new[] { "a", "b" }, true));
            // A bare JSON array is read into the requested type.
            Assert.Equal(new[] { 1, 2 }, STLittleSerialize.DeserializeJSON_JS<int[]>("[1,2]"));

            var plain = new Plain();
            Assert.True(STLittleSerialize.SetValueToObject(plain, "Name", "p"));
            Assert.True(STLittleSerialize.SetValueToObject(plain, "Field", 3));
            Assert.False(STLittleSerialize.SetValueToObject(plain, "None", 1));
            Assert.Equal("p", STLittleSerialize.GetValueFromObject(plain, "Name"));
            Assert.Equal(3, STLittleSerialize.GetValueFromObject(plain, "Field"));
            // An unknown member returns false when set and null when read.
            Assert.Null(STLittleSerialize.GetValueFromObject(plain, "None"));

            Assert.Equal(typeof(Item), STLittleSerialize.FindType(typeof(Item).FullName));
            // Types are found by full name; an unknown name gives null.
            Assert.Null(STLittleSerialize.FindType("No.Such.Type"));
        }

        [Fact]
        public void CleanForJSONEscapes()
        {
            Assert.Equal("a\\\"b\\/c\\\\\\n\\u0001", "a\"b/c\\\n\u0001".cleanForJSON());
            Assert.Equal("", STLittleSerialize.cleanForJSON(null));
        }
    }
}
