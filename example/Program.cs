/*
 * Serializes each sample value with the given layout into a memory stream and prints the bytes as
 * hex. It then rewinds, deserializes and prints the resulting type with either the value or its
 * array elements in storage order.
 */
using System;
using System.IO;
using ORiN2.CAO.Provider.Utility;

Run("flat  ", VariantDeserializer.Serialize, VariantDeserializer.Deserialize, 42, "Hi", new[] { 1.5, 2.5 });
Run("ranked", VariantDeserializerEx.Serialize, VariantDeserializerEx.Deserialize, 42, "Hi", new[,] { { 1, 2 }, { 3, 4 } });

static void Run(string layout, Action<Stream, object> serialize, Func<Stream, object> deserialize, params object[] values)
{
    foreach (var value in values)
    {
        var stream = new MemoryStream();
        serialize(stream, value);
        Console.WriteLine($"{layout} {Convert.ToHexString(stream.ToArray())}");
        // Rewinds so that deserialize reads from the first byte the serializer wrote, not from the
        // end of the stream.
        stream.Position = 0;
        var back = deserialize(stream);
        Console.WriteLine(back is Array array
            ? $"  -> {back.GetType().Name} {{ {string.Join(", ", System.Linq.Enumerable.Cast<object>(array))} }}"
            : $"  -> {back.GetType().Name} {back}");
    }
}
