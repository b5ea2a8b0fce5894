/*
 * Tests run the ConvertStyle program end to end: each test makes image folders with ImageMagick's
 * convert, starts the program's dll through dotnet, then checks the exit code, standard output and
 * written files. xUnit builds a new instance for each test, so every test gets its own temporary
 * working folder and its own copy of the environment dictionary. Tests change that dictionary
 * before calling Run, because Run copies it into the child process when it starts it. Dispose
 * removes the working folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Runs the built program as its own process, since Main ends in Environment.Exit and keeps its
/// state in static fields, in a fresh working folder with IRFANVIEW_HOME at stubs/i_view64.
/// </summary>
public class ConvertStyleTests : IDisposable
{
    /// <summary>
    /// Two instances each of floor and wall side, so the expected output has Floor0 and Floor1, and
    /// WallAtlas0 and WallAtlas1.
    /// </summary>
    static readonly string[] Castle = { "castlebreak1", "castlefloor1", "castlefloor2", "castlewalltop1",
        "castlewallside1a", "castlewallside1b", "castlewallside2a", "castlewallside2b" };
    /// <summary>
    /// With only these ice textures the program exits with 0, as the png run and the ice run both
    /// show.
    /// </summary>
    static readonly string[] IceRequired = { "icebreak1", "icefloor1", "icewalltop1", "icewallside1a", "icewallside1b" };

    readonly string work = Directory.CreateTempSubdirectory("convertstyle").FullName;
    /// <summary>
    /// IRFANVIEW_HOME climbs four folders up from the test build output to the stub converter. The
    /// empty prefixes leave directory arguments as given until a test sets them.
    /// </summary>
    readonly Dictionary<string, string> environment = new Dictionary<string, string> {
        ["IRFANVIEW_HOME"] = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/i_view64")),
        ["CONVERT_STYLE_INPUT_DIRECTORY_PREFIX"] = "",
        ["CONVERT_STYLE_OUTPUT_DIRECTORY_PREFIX"] = "",
    };

    /// <summary>
    /// The recursive delete also removes the logfile.txt that the program writes to its working
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(work, true);

    /// <summary>Makes the folder under the working folder with a 300×200 image for each name, .jpg unless it has an extension.</summary>
    string Textures(string folder, params string[] names)
    {
        string directory = Path.Combine(work, folder);
        Directory.CreateDirectory(directory);
        foreach (string name in names)
        {
            // Waiting for each convert makes every image exist before the program runs; a name
            // such as "icefloor1.png" keeps its own extension.
            Process.Start("convert", new[] { "-size", "300x200", "xc:gray", Path.Combine(directory, Path.HasExtension(name) ? name : name + ".jpg") }).WaitForExit();
        }
        return directory;
    }

    (int Code, string Output) Run(params string[] args)
    {
        // The working folder is the test folder, so logfile.txt lands there; only standard output
        // is captured.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ConvertStyle.dll"));
        // ArgumentList passes each entry as one argument, so "A castle" reaches the program as a
        // single value.
        args.ToList().ForEach(start.ArgumentList.Add);
        foreach (var variable in environment)
        {
            // The start info's environment starts as a copy of this process's, so only these keys
            // are overridden.
            start.Environment[variable.Key] = variable.Value;
        }
        using Process process = Process.Start(start);
        // Reading to the end before WaitForExit keeps the child from blocking on a full output
        // pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    string[] OutputFiles(string folder) =>
        Directory.GetFiles(Path.Combine(work, folder)).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();

    [Fact]
    public void HelpPrintsUsageAndCompletesNormally()
    {
        var (code, output) = Run("-h");

        Assert.Equal(0, code);
        Assert.Contains("Usage: ConvertStyle [-h] [-v] [-d description] inputDirectory outputDirectory", output);
        Assert.Contains("OutputDirectory Output directory for S&L custom style", output);
        Assert.Contains("completed normally", output);
    }

    [Fact]
    public void CastleFolderBecomesACompleteStyle()
    {
        string input = Textures("in", Castle);

        var (code, output) = Run("-d", "A castle", input, Path.Combine(work, "out"));

        Assert.Equal(0, code);
        Assert.Equal(new[] { "Breakaway0.jpg", "Floor0.jpg", "Floor1.jpg", "WallAtlas0.jpg", "WallAtlas1.jpg",
            "WallSide0.jpg", "Walltop0.jpg", "desc.txt" }, OutputFiles("out"));
        // The log file holds exactly what went to standard output.
        Assert.Equal(output, File.ReadAllText(Path.Combine(work, "logfile.txt")));
        // Every line starts with CONV, three digits and a severity letter I, W or E.
        Assert.All(output.TrimEnd().Split('\n'), line => Assert.Matches(@"^CONV\d{3}[IWE] ", line));

        string png = Textures("png", IceRequired.Select(name => name + ".png").ToArray());
        Assert.Equal(0, Run(png, Path.Combine(work, "fromPng")).Code);
        // From png input, Breakaway and Floor keep png, while the atlas, wall side and wall top
        // come out as jpg.
        Assert.Equal(new[] { "Breakaway0.png", "Floor0.png", "WallAtlas0.jpg", "WallSide0.jpg", "Walltop0.jpg" }, OutputFiles("fromPng"));
    }

    [Fact]
    public void SignsAndOtherFilesAreIgnored()
    {
        string input = Textures("in", "castlefloor1", "castlefloorsign1");
        File.WriteAllText(Path.Combine(input, "readme.txt"), "not a texture");

        var (_, output) = Run("-v", input, Path.Combine(work, "out"));

        Assert.Contains("Ignoring file castlefloorsign1.jpg", output);
        Assert.Contains("Ignoring file readme.txt", output);
        Assert.Matches(@"Running: .*castlefloor1\.jpg", output);
        Assert.Equal(new[] { "Floor0.jpg" }, OutputFiles("out"));
    }

    [Fact]
    public void OnlyCastleTakesWallSide0FromInstanceTwo()
    {
        string input = Textures("in", IceRequired);

        var (iceCode, _) = Run(input, Path.Combine(work, "ice"));
        foreach (string name in IceRequired)
        {
            // Renames, for example, icewallside1a.jpg to castlewallside1a.jpg, so the same images
            // are run as a castle style.
            File.Move(Path.Combine(input, name + ".jpg"), Path.Combine(input, name.Replace("ice", "castle") + ".jpg"));
        }
        var (castleCode, castleOutput) = Run(input, Path.Combine(work, "castle"));

        Assert.Equal(0, iceCode);
        Assert.Contains("WallSide0.jpg", OutputFiles("ice"));
        Assert.Equal(1, castleCode);
        Assert.Contains("Can't find required texture wallside1a.jpg", castleOutput);
    }

    [Fact]
    public void WallsideWithoutPartnerMakesNoAtlas()
    {
        string input = Textures("in", "icebreak1", "icefloor1", "icewalltop1", "icewallside1a");

        var (code, output) = Run(input, Path.Combine(work, "out"));

        Assert.Contains("Unable to create Wallatlas0 as side B is missing", output);
        Assert.DoesNotContain("WallAtlas0.jpg", OutputFiles("out"));
        // The exit code is one less than the number of E lines in the output.
        Assert.Equal(Regex.Matches(output, @"^CONV\d{3}E", RegexOptions.Multiline).Count - 1, code);

        // Renaming to instance 0 checks that zero is rejected as an instance number.
        File.Move(Path.Combine(input, "icewallside1a.jpg"), Path.Combine(input, "icewallside0a.jpg"));
        var (zeroCode, zeroOutput) = Run(input, Path.Combine(work, "zero"));
        Assert.Equal(1, zeroCode);
        Assert.Contains("Ignoring icewallside0a.jpg with invalid instance number 0", zeroOutput);
    }

    [Fact]
    public void EachMissingRequiredTextureIsAnError()
    {
        string input = Textures("in", "icebreak1", "icefloor1");

        var (code, output) = Run(input, Path.Combine(work, "out"));

        Assert.Equal(4, code);
        Assert.Equal(4, Regex.Matches(output, "Can't find required texture").Count);
    }

    [Fact]
    public void DescriptionIsWrappedUnlessItHoldsAnEnUsBlock()
    {
        string input = Textures("in", "icefloor1");

        Run("-d", "Cold", input, Path.Combine(work, "plain"));
        Run("-d", "<en-US>Kept</en-US>", input, Path.Combine(work, "block"));

        // A plain description is wrapped in en-US tags, each on its own line.
        Assert.Equal("<en-US>\nCold\n</en-US>", File.ReadAllText(Path.Combine(work, "plain", "desc.txt")));
        Assert.Equal("<en-US>Kept</en-US>", File.ReadAllText(Path.Combine(work, "block", "desc.txt")));
    }

    [Fact]
    public void ConverterOutputIsPassedThroughAsItIs()
    {
        string input = Textures("in", "icefloor1");
        environment["IRFANVIEW_HOME"] = Path.Combine(work, "converter");
        // The script stands in for the converter; its literal "{1}" shows that converter output is
        // printed without formatting.
        File.WriteAllText(environment["IRFANVIEW_HOME"], "#!/bin/sh\necho 'done {1}'\n");
        // The execute bit is needed for the script to start.
        File.SetUnixFileMode(environment["IRFANVIEW_HOME"], UnixFileMode.UserRead | UnixFileMode.UserExecute);

        var (_, output) = Run(input, Path.Combine(work, "out"));

        Assert.Contains("\ndone {1}\n", output);
    }

    [Fact]
    public void ArgumentAndSettingErrorsAreReportedTogether()
    {
        string missing = Path.Combine(work, "missing");
        environment["IRFANVIEW_HOME"] = Path.Combine(work, "none");

        // Using one path as both input and output, with an unknown flag and a missing converter,
        // gives four errors and exit code 4.
        var (code, output) = Run("-x", missing, missing);

        Assert.Equal(4, code);
        Assert.Contains("Encountered unknown argument \"-x\"", output);
        Assert.Contains("Can't find input directory", output);
        Assert.Contains("Output directory cannot be the same as the input directory", output);
        Assert.Contains("Can't find Irfanview at " + Path.Combine(work, "none"), output);
    }

    [Fact]
    public void QuotedIrfanviewHomeAndDirectoryPrefixesAreUsed()
    {
        Textures("data/in", "icefloor1");
        // Surrounding quotes on IRFANVIEW_HOME must be removed for the converter to be found.
        environment["IRFANVIEW_HOME"] = "\"" + environment["IRFANVIEW_HOME"] + "\"";
        environment["CONVERT_STYLE_INPUT_DIRECTORY_PREFIX"] = Path.Combine(work, "data") + "/";
        environment["CONVERT_STYLE_OUTPUT_DIRECTORY_PREFIX"] = Path.Combine(work, "made") + "/";

        // The relative arguments get the prefixes: "in" becomes work/data/in and "out" becomes
        // work/made/out.
        Run("in", "out");

        Assert.Equal(new[] { "Floor0.jpg" }, OutputFiles("made/out"));
    }

    [Fact]
    public void UnreadableTextureStopsTheLaterStages()
    {
        string input = Textures("in", Castle);
        // Text overwrites one image, so converting it fails.
        File.WriteAllText(Path.Combine(input, "castlewallside1a.jpg"), "not an image");

        var (code, output) = Run("-d", "A castle", input, Path.Combine(work, "out"));

        Assert.NotEqual(0, code);
        Assert.Contains("Unable to convert castlewallside1a.jpg", output);
        // After the failed conversion, neither the wall atlases nor desc.txt are written.
        Assert.DoesNotContain(OutputFiles("out"), name => name.StartsWith("WallAtlas") || name == "desc.txt");
    }
}
