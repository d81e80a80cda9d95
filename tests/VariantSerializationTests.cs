/*
 * Pins both binary variant layouts byte by byte, using spaced hex strings. Each message starts
 * with a 4-byte little-endian length of what follows and a 2-byte type code whose 0x2000 bit marks
 * an array. The flat layout then has a 4-byte element count and the ranked layout a 2-byte rank
 * plus one 4-byte size per dimension, with the payload after that. The helpers turn values into
 * hex and hex back into values. The tests then cover exact bytes, malformed input, deep nesting
 * and round trips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ORiN2.CAO.Provider.Utility;
using Xunit;

public class VariantSerializationTests
{
    static string Flat(object value)
    {
        var ms = new MemoryStream();
        VariantDeserializer.Serialize(ms, value);
        return Convert.ToHexString(ms.ToArray());
    }

    static string Ranked(object value)
    {
        var ms = new MemoryStream();
        VariantDeserializerEx.Serialize(ms, value);
        return Convert.ToHexString(ms.ToArray());
    }

    /// <summary>
    /// Spaces in the expected hex are there only for readability and are stripped before decoding.
    /// </summary>
    static object FromFlat(string hex) => VariantDeserializer.Deserialize(new MemoryStream(Convert.FromHexString(hex.Replace(" ", ""))));

    static object FromRanked(string hex) => VariantDeserializerEx.Deserialize(new MemoryStream(Convert.FromHexString(hex.Replace(" ", ""))));

    [Fact]
    public void FlatSerializeWritesHeaderCountAndPayload()
    {
        // 0x0A = 10 covers the 2-byte type, the 4-byte count and the 4-byte value; the leading
        // length does not count itself.
        Assert.Equal("0A000000" + "0300" + "01000000" + "05000000", Flat(5));
        // A string carries its byte length, 4 for two UTF-16 characters, before its code units.
        Assert.Equal("0E000000" + "0800" + "01000000" + "04000000" + "41004200", Flat("AB"));
        // A decimal is written as an 8-byte integer scaled by 10000: 0x3A98 = 15000 = 1.5 × 10000.
        Assert.Equal("0E000000" + "0600" + "01000000" + "983A000000000000", Flat(1.5m));
        // A List<int> is written exactly like an int array, with the array bit set on the element
        // type.
        Assert.Equal("0E000000" + "0320" + "02000000" + "01000000" + "02000000", Flat(new List<int> { 1, 2 }));
        // Object elements each repeat a type and a count but no length: 0x14 = 20 = 6 header bytes
        // + 8 for true (written as FFFF) + 6 for null, which has no payload.
        Assert.Equal("14000000" + "0C20" + "02000000" + "0B00" + "01000000" + "FFFF" + "0000" + "01000000",
            Flat(new object[] { true, null }));
    }

    [Fact]
    public void FlatDeserializeReadsHandWrittenBytes()
    {
        Assert.Equal(5, FromFlat("0A000000 0300 01000000 05000000"));
        Assert.Equal("AB", FromFlat("0E000000 0800 01000000 04000000 41004200"));
        // Type 0x0001 with count 1 and no payload reads back as DBNull.Value.
        Assert.Equal(new object[] { (short)7, DBNull.Value, true },
            FromFlat("1C000000 0C20 03000000 0200 01000000 0700 0100 01000000 0B00 01000000 0100"));
    }

    /// <summary>
    /// In order, the cases are: a length one byte short of the data, a scalar claiming two
    /// elements, an unsupported type code as scalar and as array, a truncated payload, a count of
    /// 0xFFFFFFFF, and a string length of 0x7FFFFFFF that overruns the buffer.
    /// </summary>
    [Theory]
    [InlineData("0B000000 0300 01000000 05000000 00", typeof(ArgumentException))]
    [InlineData("0A000000 0300 02000000 05000000", typeof(ArgumentException))]
    [InlineData("0A000000 0900 01000000 05000000", typeof(InvalidOleVariantTypeException))]
    [InlineData("0A000000 0920 01000000 05000000", typeof(InvalidOleVariantTypeException))]
    [InlineData("0A000000 0300 01000000 0500", typeof(IndexOutOfRangeException))]
    [InlineData("0E000000 0320 FFFFFFFF 01000000 02000000", typeof(IndexOutOfRangeException))]
    [InlineData("0E000000 0800 01000000 FFFFFF7F 41004200", typeof(IndexOutOfRangeException))]
    public void FlatDeserializeRejectsMalformedInput(string hex, Type expected)
    {
        Assert.Throws(expected, () => FromFlat(hex));
    }

    [Fact]
    public void DeserializeStopsDeepNesting()
    {
        const int depth = 200000;
        // Each level is an object array of one element that holds the next level, so reading must
        // recurse once per level.
        Assert.Throws<InsufficientExecutionStackException>(() => VariantDeserializer.Deserialize(Nested(depth, "0C2001000000")));
        Assert.Throws<InsufficientExecutionStackException>(() => VariantDeserializerEx.Deserialize(Nested(depth, "0C20010001000000")));
    }

    static MemoryStream Nested(int depth, string level)
    {
        byte[] levelBytes = Convert.FromHexString(level);
        var ms = new MemoryStream();
        // The length prefix is set to depth × level size so the length check passes and only the
        // nesting guard can stop the read.
        ms.Write(BitConverter.GetBytes(depth * levelBytes.Length));
        for (int i = 0; i < depth; i++)
        {
            ms.Write(levelBytes);
        }
        ms.Position = 0;
        return ms;
    }

    [Fact]
    public void RankedSerializeWritesRankAndDimensionsRowMajor()
    {
        // Even a scalar gets rank 1 and one dimension of size 1, which makes it two bytes longer
        // than its flat form.
        Assert.Equal("0C000000" + "0300" + "0100" + "01000000" + "05000000", Ranked(5));
        // After rank 2 come 2 rows and 3 columns, then the elements row by row: 1, 2, 3, then 4,
        // 5, 6.
        Assert.Equal("24000000" + "0320" + "0200" + "02000000" + "03000000"
            + "01000000" + "02000000" + "03000000" + "04000000" + "05000000" + "06000000",
            Ranked(new int[,] { { 1, 2, 3 }, { 4, 5, 6 } }));
        // A null string element is written as byte length 0 with no characters.
        Assert.Equal("16000000" + "0820" + "0200" + "02000000" + "01000000" + "02000000" + "4100" + "00000000",
            Ranked(new string[,] { { "A" }, { null } }));
    }

    [Fact]
    public void RankedDeserializeKeepsShape()
    {
        Assert.Equal(5, FromRanked("0C000000 0300 0100 01000000 05000000"));
        // The 2 × 2 header brings back an int[,], not a flattened vector.
        var grid = Assert.IsType<int[,]>(FromRanked("1C000000 0320 0200 02000000 02000000 01000000 02000000 03000000 04000000"));
        Assert.Equal(new int[,] { { 1, 2 }, { 3, 4 } }, grid);
        // Mixed elements come back as object[,], each carrying its own rank-1 header.
        var mixed = Assert.IsType<object[,]>(FromRanked("26000000 0C20 0200 01000000 02000000 0300 0100 01000000 07000000 0800 0100 01000000 02000000 4100"));
        Assert.Equal(new object[,] { { 7, "A" } }, mixed);
    }

    /// <summary>
    /// Beyond the flat cases, this adds rank 2 with only one dimension given, dimensions of
    /// 0xFFFFFFFF × 0xFFFFFFFF, and a string array of 0x00FFFFFF elements whose sizes exceed the
    /// data.
    /// </summary>
    [Theory]
    [InlineData("0D000000 0300 0100 01000000 05000000 00", typeof(ArgumentException))]
    [InlineData("10000000 0300 0200 01000000 01000000 05000000", typeof(ArgumentException))]
    [InlineData("0C000000 0300 0100 02000000 05000000", typeof(ArgumentException))]
    [InlineData("0C000000 0900 0100 01000000 05000000", typeof(InvalidOleVariantTypeException))]
    [InlineData("0C000000 0920 0100 01000000 05000000", typeof(InvalidOleVariantTypeException))]
    [InlineData("0C000000 0300 0100 01000000 0500", typeof(IndexOutOfRangeException))]
    [InlineData("10000000 0320 0200 FFFFFFFF FFFFFFFF 00000000", typeof(IndexOutOfRangeException))]
    [InlineData("0C000000 0820 0100 FFFFFF00 00000000", typeof(IndexOutOfRangeException))]
    public void RankedDeserializeRejectsMalformedInput(string hex, Type expected)
    {
        Assert.Throws(expected, () => FromRanked(hex));
    }

    /// <summary>
    /// Holds the null and DBNull markers, each scalar type, one array of each type and a nested
    /// object array. The decimals have at most four fractional digits, which the scaling by 10000
    /// keeps exact.
    /// </summary>
    static readonly object[] EveryType =
    {
        null, DBNull.Value, (sbyte)-1, (byte)2, (short)-3, (ushort)4, -5, 6u, -7L, 8UL, 1.5f, 2.25,
        1.2345m, new DateTime(2024, 2, 29, 12, 30, 0), "héllo", false,
        new sbyte[] { -1 }, new byte[] { 1, 2 }, new short[] { -3 }, new ushort[] { 4 }, new[] { 5 }, new uint[] { 6 },
        new long[] { -7 }, new ulong[] { 8 }, new float[] { 1.5f }, new[] { 2.25 }, new[] { -0.5m },
        new[] { new DateTime(2000, 1, 1) }, new[] { "a", "" }, new[] { true, false }, new object[] { 1, new[] { "x" } },
    };

    [Fact]
    public void BothLayoutsRoundTripEveryType()
    {
        foreach (var value in EveryType)
        {
            Assert.Equal(value, FromFlat(Flat(value)));
            Assert.Equal(value, FromRanked(Ranked(value)));
        }
        // A three-dimensional array is checked only through the ranked layout, since the flat form
        // stores no shape.
        var cube = new bool[2, 1, 2] { { { true, false } }, { { false, true } } };
        Assert.Equal(cube, FromRanked(Ranked(cube)));
    }
}
