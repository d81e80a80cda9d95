using System;
using System.IO;
using ORiN2.CAO.Provider.Utility;

foreach (var value in new object[] { 42, "Hi", new[] { 1.5, 2.5 } })
{
    var flat = new MemoryStream();
    VariantDeserializer.Serialize(flat, value);
    Console.WriteLine($"flat   {Convert.ToHexString(flat.ToArray())}");
    flat.Position = 0;
    Show(VariantDeserializer.Deserialize(flat));
}

foreach (var value in new object[] { 42, "Hi", new[,] { { 1, 2 }, { 3, 4 } } })
{
    var ranked = new MemoryStream();
    VariantDeserializerEx.Serialize(ranked, value);
    Console.WriteLine($"ranked {Convert.ToHexString(ranked.ToArray())}");
    ranked.Position = 0;
    Show(VariantDeserializerEx.Deserialize(ranked));
}

static void Show(object value) => Console.WriteLine(value is Array array
    ? $"  -> {value.GetType().Name} {{ {string.Join(", ", System.Linq.Enumerable.Cast<object>(array))} }}"
    : $"  -> {value.GetType().Name} {value}");
