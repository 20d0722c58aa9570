using System;
using System.IO;
using System.Numerics;
using MellaVel;

// Reads a pattern file in any supported format, runs it, and prints what it became.
if (args.Length != 2 || !BigInteger.TryParse(args[1], out BigInteger generations) || generations.Sign < 0)
{
    Console.Error.WriteLine("usage: example FILE GENERATIONS");
    return 2;
}

PatternUniverse read = PatternFiles.ReadUniverse(File.ReadAllBytes(args[0]));
HashLife universe = read.Universe;
universe.Step(generations);
Console.WriteLine($"format: {PatternFiles.FormatName(read.Format)}");
Console.WriteLine($"rule: {universe.Rule}");
Console.WriteLine($"generation: {universe.Generation}");
Console.WriteLine($"population: {universe.Population}");
Console.WriteLine($"bounding box: {(universe.BoundingBox is CellBox box ? box.ToString() : "empty")}");
string text;
try
{
    text = universe.ToRle();
}
catch (InvalidOperationException)
{
    // RLE can't carry a pattern beyond the editing box; Macrocell can.
    text = universe.ToMacrocell();
}
Console.Write(text);
return 0;
