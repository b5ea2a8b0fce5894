/*
 * Converts a directory of classic-trilogy texture images into a custom style by running IrfanView
 * once per file and then again to assemble wall atlases. ProcessArgs fills the shared static
 * directory and tool paths. Main matches each file name, stores its type, instance, subtype and
 * extension in static fields, and dispatches to a Process method that reads those fields through
 * RunInfanview. When no error has been logged, Main then joins paired wallside halves into
 * atlases, keeps one wallside as WallSide0.jpg, deletes the other temporaries, reports missing
 * required textures and writes desc.txt. Logfile counts errors, and that count becomes the exit
 * code.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;

class ConvertStyle {

    static readonly string logfileDirectoryName = "";
    static string inputDirectory = null;
    static string outputDirectory = null;
    /// <summary>
    /// Default tool location; ProcessArgs replaces it with IRFANVIEW_HOME when that variable is
    /// set, and logs an error if no file exists at the final path.
    /// </summary>
    static string irfanview = @"C:\Program Files\IrfanView\i_view64.exe";
    /// <summary>
    /// Arguments: executable, input directory, input file name, rotate switch, output directory,
    /// output base name, and the extension with its period. For example, "Floor0" plus ".jpg" gives
    /// Floor0.jpg. Wallsides and the walltop are always written as .jpg, as the atlases read them.
    /// </summary>
    static readonly string commandString = @"""{0}"" ""{1}\{2}"" /resize=(256,256) {3} /convert ""{4}\{5}{6}""";

    // Texture to use for whitewallside when generating a wallatlas
    // Note, these are PNG not JPG because JPG has no alpha channel and S&L wants
    // to use an alpha channel with wall atlases
    static string whiteWallside = "whiteWallside.png";
    // Texture to use for blackwallside when generating a wallatlas
    static string blackWallside = "blackWallside.png";

    // 1. Group matching texture name prefix
    // 2. Group matching texture type ("break", "floor", "wallside" or "walltop")
    // 3. Subgroup matching instance (1, 2 or 3)
    // 4. Subgroup matching sub-type ("a" or "b")
    // 5. Subgroup matching filename extension
    //
    static readonly Regex rxFilename = new Regex(@"([a-z]*)(break|floor|wallside|walltop)(\d*)(\w*)(\.\w+)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Text from the -d option; Main wraps it in en-US tags when needed and writes it to desc.txt,
    /// and nothing is written while it stays null.
    /// </summary>
    static string desc = null;

    // Name of style derived from instance names
    static string style = null;

    // Verbose output
    static bool isVerbose = false;

    // Set of required texture names
    static HashSet<string> requiredTextures = new HashSet<string> { "break1", "floor1", "wallside1a", "wallside1b", "walltop1" };

    /// <summary>
    /// Index is instance minus one; ProcessWallside sets an entry only after that instance's a half
    /// converts, and Main builds WallAtlas{index} only when the matching wallAtlasSideB entry is
    /// also set.
    /// </summary>
    static bool[] wallAtlasSideA = new bool[4];
    static bool[] wallAtlasSideB = new bool[4];

    // Current file characteristics
    static string type;     // break, wallside, floor, walltop
    /// <summary>
    /// Parsed from the digits after the type; a name without digits counts as instance 1, and
    /// output names use instance minus one, so floor2 becomes Floor1.
    /// </summary>
    static int instance;    // For wallside1, etc is 1
    static string subtype;  // For wallside1a it is "a"
    static string imageType;

    /// <summary>
    /// Runs two phases: per-file conversion of the input directory, then, only if no error was
    /// logged, atlas assembly, cleanup, required-texture checks and desc.txt. Goodbye ends the
    /// process on every path, so nothing after it runs.
    /// </summary>
    static void Main(string[] args)
    {
        Logfile.Open(logfileDirectoryName);
        ProcessArgs(args);

        Logfile.LogInfo("Stinky and Loof in Wonderland: ConvertStyle starting");

        DirectoryInfo d = new DirectoryInfo(inputDirectory);

        foreach (var fileInfo in d.GetFiles())
        {
            // The pattern can match anywhere in the name; for castlewallside2a.png the groups are
            // castle, wallside, 2, a and .png. Names containing "sign" are skipped even when they
            // match.
            Match match = rxFilename.Match(fileInfo.Name);
            if (!match.Success || fileInfo.Name.Contains("sign"))
            {
                if (isVerbose)
                {
                    Logfile.LogWarn("Ignoring file {0} that is not used in Stinky and Loof in Wonderland", fileInfo.Name);
                }
                continue;
            }
            // Whichever matching file is enumerated first fixes the style for the whole run; files
            // with any other prefix are skipped, compared case-insensitively through ToLower.
            if (style == null)
            {
                style = match.Groups[1].Value.ToLower();
            }
            else if (style != match.Groups[1].Value.ToLower())
            {
                if (isVerbose)
                {
                    Logfile.LogWarn("Ignoring file {0} from style {1} that doesn't match the current style {2}", fileInfo.Name, match.Groups[1].Value.ToLower(), style);
                }
                continue;
            }

            // These statics are the state the Process methods and RunInfanview read, so they must
            // be set before the switch below.
            type = match.Groups[2].Value.ToLower();
            instance = (match.Groups[3].Value.Length == 0) ? 1 : int.Parse(match.Groups[3].Value);
            subtype = match.Groups[4].Value.ToLower();
            imageType = match.Groups[5].Value.ToLower();

            if (isVerbose)
            {
                // imageType always starts with the period captured by the pattern, so Substring(1)
                // removes just that character.
                Logfile.LogInfo("Processing file {0}: style({1}) type({2}) instance({3}) suffix({4}) imageType({5})", fileInfo.Name, style, type, instance, subtype, imageType.Substring(1, imageType.Length - 1));     // Strip off period
            }

            switch (type)
            {
                case "break":
                    ProcessBreak(fileInfo);
                    break;
                case "floor":
                    ProcessFloor(fileInfo);
                    break;
                case "wallside":
                    ProcessWallside(fileInfo);
                    break;
                case "walltop":
                    ProcessWalltop(fileInfo);
                    break;
                default:
                    Logfile.LogWarn("Ignoring file {0} with unknown type {1}", fileInfo.Name, type);
                    break;
            }
        }

        // Any error logged during conversion, including a failed IrfanView run, skips every step
        // below, so no atlases, cleanup or desc.txt are produced.
        if (Logfile.GetErrorCount() == 0)
        {
            // Create wall atlases from those halves we've located
            for (int i = 0; i < wallAtlasSideA.Length; i++)
            {
                if (wallAtlasSideA[i] && wallAtlasSideB[i])
                {
                    // These names must match what ProcessWallside writes: "wallside" +
                    // (instance-1) + subtype + ".jpg".
                    string edge = String.Format("{0}\\wallside{1}b.jpg", outputDirectory, i);
                    string wall = String.Format("{0}\\wallside{1}a.jpg", outputDirectory, i);
                    string corner = String.Format("{0}\\Walltop0.jpg", outputDirectory);

                    // {0} to {2} are the three images joined into one strip and {3} is the strip's
                    // base name; the output directory is concatenated in, and RunInfanview
                    // prepends the quoted executable.
                    string infanviewCmd = @"/panorama=(1,""{0}"",""{1}"",""{2}"") /convert=""" + outputDirectory + @"\{3}.jpg""";

                    // For i = 0 the strips are white, wallside0b, white; black, wallside0a,
                    // Walltop0; white, wallside0a, white; and white, wallside0b, white again. &&
                    // stops at the first failing strip, whose error RunInfanview has already
                    // logged.
                    if (RunInfanview(null, null, null, String.Format(infanviewCmd, whiteWallside, edge, whiteWallside, "atlas0")) == 0 &&
                        RunInfanview(null, null, null, String.Format(infanviewCmd, blackWallside, wall, corner, "atlas1")) == 0 &&
                        RunInfanview(null, null, null, String.Format(infanviewCmd, whiteWallside, wall, whiteWallside, "atlas2")) == 0 &&
                        RunInfanview(null, null, null, String.Format(infanviewCmd, whiteWallside, edge, whiteWallside, "atlas3")) == 0
                    )
                    {
                        // The second panorama joins atlas0 to atlas3 from the output directory
                        // into WallAtlas{i}.jpg, so for i = 1 the result is WallAtlas1.jpg.
                        infanviewCmd = @"/panorama=(2,""{0}\atlas0.jpg"",""{0}\atlas1.jpg"",""{0}\atlas2.jpg"",""{0}\atlas3.jpg"")" +
                            @" /convert=""{0}\WallAtlas{1}.jpg""";

                        if (RunInfanview(null, null, null, String.Format(infanviewCmd, outputDirectory, i)) == 0)
                        {
                            Logfile.LogInfo("Created WallAtlas{0}.jpg", i);
                        }
                    }
                }
                else if (wallAtlasSideA[i] || wallAtlasSideB[i])
                {
                    // Only one half exists here, so if side A was found the missing side is B, and
                    // the reverse.
                    Logfile.LogError("Unable to create Wallatlas{0} as side {1} is missing", i, wallAtlasSideA[i] ? "B" : "A");
                }
            }

            // The castle style keeps the a half of instance 2 as its plain wallside; any other
            // style keeps the a half of instance 1, whose file index is 0.
            string requiredWallSideTexture = (style == "castle") ? "wallside1a.jpg" : "wallside0a.jpg";

            // Added here so it is reported below unless the move succeeds and removes it again.
            requiredTextures.Add(requiredWallSideTexture);

            // Tidy up temporary files
            DirectoryInfo outputDirectoryInfo = new DirectoryInfo(outputDirectory);

            foreach (var fileInfo in outputDirectoryInfo.GetFiles())
            {
                // StartsWith is case-sensitive, so the WallAtlas, WallSide0 and Walltop0 outputs
                // are kept while the lowercase wallside and atlas temporaries are renamed or
                // deleted, including wallside files with an unexpected subtype.
                if (fileInfo.Name.StartsWith("wallside") || fileInfo.Name.StartsWith("atlas"))
                {
                    if (fileInfo.Name == requiredWallSideTexture)
                    {
                        try
                        {
                            // The overwrite flag replaces a WallSide0.jpg already in the output
                            // directory instead of throwing.
                            File.Move(fileInfo.FullName, outputDirectory + Path.DirectorySeparatorChar + "WallSide0.jpg", true);
                            requiredTextures.Remove(requiredWallSideTexture);
                        }
                        catch (Exception e)
                        {
                            Logfile.LogError("Unable to create WallSide0.jpg: {0}", e.Message);
                        }
                    }
                    else
                    {
                        try
                        {
                            File.Delete(fileInfo.FullName);

                        }
                        catch (Exception e)
                        {
                            Logfile.LogError("Unable to delete working file {0}: {1}", fileInfo.FullName, e.Message);
                        }
                    }
                }
            }
            Logfile.LogInfo("Removed temporary wall atlas components");

            // Each name still here had no successful handling; break, floor and walltop entries
            // are removed even when their conversion fails, since that failure is already counted
            // as an error.
            foreach (string textureName in requiredTextures)
            {
                Logfile.LogError("Can't find required texture {0}", textureName);
            }

            // Create description file
            if (desc != null)
            {
                // Singleline lets . span line breaks, so a multi-line description already wrapped
                // in en-US tags is kept unchanged; otherwise the tags are added around it.
                Regex xmlEx = new Regex("<en-US>.*</en-US>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

                if (!xmlEx.Match(desc).Success)
                {
                    desc = "<en-US>\n" + desc + "\n</en-US>";
                }

                try
                {
                    File.WriteAllText(outputDirectory + Path.DirectorySeparatorChar + "desc.txt", desc);
                    Logfile.LogInfo("Created desc.txt");
                }
                catch (Exception e)
                {
                    Logfile.LogError("Unable to write description file: {0}", e.Message);
                }
            }
        }
      
        // Exits with the error count as the process exit code.
        Goodbye();
    }

    /// <summary>
    /// Options may appear in any order. The first argument that does not start with '-' and has
    /// another after it is the input directory and the next is the output directory, so both are
    /// consumed together. A lone trailing argument, or -d with nothing after it, falls through to
    /// the unknown-argument error.
    /// </summary>
    static void ProcessArgs(string[] args)
    {
        for (int a = 0; a < args.Length; a++)
        {
            if (args[a] == "-h")
            {
                Logfile.LogInfo("Usage: ConvertStyle [-h] [-v] [-d description] inputDirectory outputDirectory");
                Logfile.LogInfo("       -h              Show this help information");
                Logfile.LogInfo("       -v              Verbose output");
                Logfile.LogInfo("       -d              description for desc.txt file");
                Logfile.LogInfo("       InputDirectory  Input directory containing classic trilogy custom texture");
                Logfile.LogInfo("       OutputDirectory Output directory for S&L custom style");
                // Goodbye exits, so -h stops before any later argument is read.
                Goodbye();
            }
            else if (args[a] == "-v")
                isVerbose = true;
            else if (args.Length > a + 1 && args[a] == "-d")
            {
                desc = args[a+1];
                a++;
            }
            else if (inputDirectory == null && args.Length > a + 1 && !args[a].StartsWith("-"))
            {
                string p;

                // Append prefix specified by environment variable, if set
                if ((p = System.Environment.GetEnvironmentVariable("CONVERT_STYLE_INPUT_DIRECTORY_PREFIX")) == null)
                {
                    // A missing variable means no prefix, and the output prefix below follows the
                    // same rule. The prefix goes before the argument and slashes are replaced
                    // afterwards, so prefix "base/" and argument "castle" give base\castle on
                    // Windows.
                    p = "";
                }

                // Forward slashes become the platform's directory separator.
                inputDirectory = (p + args[a]).Replace('/', Path.DirectorySeparatorChar);

                // A missing input directory is only logged here; the error count stops the run
                // once all arguments have been checked.
                if (!Directory.Exists(inputDirectory))
                {
                    Logfile.LogError("Can't find input directory {0}", inputDirectory);
                }

                if ((p = System.Environment.GetEnvironmentVariable("CONVERT_STYLE_OUTPUT_DIRECTORY_PREFIX")) == null)
                {
                    p = "";
                }

                outputDirectory = (p + args[a + 1]).Replace('/', Path.DirectorySeparatorChar);

                // The output directory is created when absent, and a failure is logged rather than
                // thrown.
                if (!Directory.Exists(outputDirectory))
                {
                    try
                    {
                        Directory.CreateDirectory(outputDirectory);
                    }
                    catch (Exception e)
                    {
                        Logfile.LogError("Can't create output directory {0}: {1}", outputDirectory, e.Message);
                    }
                }

                // Compares the path strings as built, after prefixing and slash replacement.
                if (inputDirectory == outputDirectory)
                {
                    Logfile.LogError("Output directory cannot be the same as the input directory");
                }

                // Skips the output directory argument just consumed.
                a++;
            }
            else if (a < args.Length)
            {
                Logfile.LogError("Encountered unknown argument \"{0}\"", args[a]);
            }
        }

        // Logged after the loop when either directory was never set.
        if (inputDirectory == null || outputDirectory == null)
        {
            Logfile.LogError("Usage: ConvertStyle [-h] [-v] [-d description] inputDirectory outputDirectory");
        }

        // If IRFANVIEW_HOME defined, use it, deducing the executable file name by allowing the path to be quoted
        string irfanviewHome = System.Environment.GetEnvironmentVariable("IRFANVIEW_HOME");

        if (irfanviewHome != null)
        {
            // The greedy group takes the text between the first and last quote, single or double,
            // so a quoted path loses its quotes; an unquoted value is used as it is.
            Regex rxQuoted = new Regex(@"[""'](.*)[""']");
            Match match = rxQuoted.Match(irfanviewHome);
            if (match.Success)
            {
                irfanview = match.Groups[1].Value;
            }
            else
            {
                irfanview = irfanviewHome;
            }
        }

        if (!File.Exists(irfanview))
        {
            Logfile.LogError("Can't find Irfanview at {0} - either install it there or specify IRFANVIEW_HOME environment variable", irfanview);
        }

        // Exits before any conversion when arguments, directories or the tool path produced
        // errors.
        if (Logfile.GetErrorCount() > 0)
        {
            Goodbye();
        }

        // Translate the location of the blank wallsides needed to create wallatlases into location relative to this executable
        blackWallside = AppDomain.CurrentDomain.BaseDirectory + blackWallside;
        // These become absolute paths next to the executable, so the panorama commands in Main
        // find them whatever the working directory is.
        whiteWallside = AppDomain.CurrentDomain.BaseDirectory + whiteWallside;
    }

    static void Goodbye()
    {
        // Must come last on any path: Close flushes the log file and Environment.Exit does not
        // return. The exit code is the error count, 0 on success.
        int errorCount = Logfile.GetErrorCount();
        if (errorCount == 0)
        {
            Logfile.LogInfo("Stinky and Loof in Wonderland: ConvertStyle completed normally");
        }
        else
        {
            Logfile.LogError("Stinky and Loof in Wonderland: ConvertStyle completed with {0} errors", errorCount);
        }
        Logfile.Close();

        System.Environment.Exit(errorCount);
    }

    static void ProcessBreak(FileInfo fileInfo)
    {
        // Break textures keep the source extension, so castlebreak.png becomes Breakaway0.png;
        // floors follow the same rule.
        string outputFile = "Breakaway" + (instance - 1);

        RunInfanview(fileInfo, "/rotate_l", outputFile);

        // Removed whatever RunInfanview returns; a failed conversion is already counted as an
        // error.
        requiredTextures.Remove("break1");

        Logfile.LogInfo("Created {0} from {1}", outputFile, fileInfo.Name);
    }

    static void ProcessFloor(FileInfo fileInfo)
    {
        string outputFile = "Floor" + (instance - 1);

        RunInfanview(fileInfo, "/rotate_l", outputFile);

        requiredTextures.Remove("floor1");

        Logfile.LogInfo("Created {0} from {1}", outputFile, fileInfo.Name);
    }

    static void ProcessWallside(FileInfo fileInfo)
    {
        // For castlewallside2a.png this is wallside1a, written as .jpg by RunInfanview; Main's
        // atlas and cleanup names depend on this form.
        string outputFile = "wallside" + (instance - 1) + subtype;
        
        // Instance 0 (an explicit "0" in the name) and instances above 3 are rejected.
        if (instance < 1 || instance > 3)
        {
            // The rejection counts as an error, which also blocks the atlas phase in Main.
            Logfile.LogError("Ignoring {0} with invalid instance number {1}", fileInfo.Name, instance);
            return;
        }

        // Wallsides rotate right while the other types rotate left, and a half is recorded only
        // when its conversion returned 0.
        if (RunInfanview(fileInfo, "/rotate_r", outputFile) == 0)
        {
            switch (subtype)
            {
                case "a":
                    wallAtlasSideA[instance - 1] = true;
                    requiredTextures.Remove("wallside1a");
                    Logfile.LogInfo("Created temporary wall atlas {0} component {1} from {2}", instance -1 , outputFile, fileInfo.Name);
                    break;
                case "b":
                    wallAtlasSideB[instance - 1] = true;
                    requiredTextures.Remove("wallside1b");
                    Logfile.LogInfo("Created temporary wall atlas {0} component {1} from {2}", instance -1 , outputFile, fileInfo.Name);
                    break;
                // The converted file stays in the output until cleanup deletes it, because its
                // name starts with wallside.
                default:
                    Logfile.LogWarn("Ignoring {0} with invalid subtype {1}", fileInfo.Name, subtype);
                    break;
            }
        }
    }

    static void ProcessWalltop(FileInfo fileInfo)
    {
        // Every walltop instance targets the same Walltop0.jpg, which the atlas strips use as
        // their corner image.
        string outputFile = "Walltop0";

        RunInfanview(fileInfo, "/rotate_l", outputFile);

        requiredTextures.Remove("walltop1");

        Logfile.LogInfo("Created Walltop0 from {0}", fileInfo.Name);
    }

    /// <summary>
    /// Has two modes: with command null it builds the standard resize, rotate and convert call from
    /// fileInfo and the static fields; otherwise command holds raw switches to follow the
    /// executable. Returns IrfanView's exit code; a failure to start throws.
    /// </summary>
    static int RunInfanview(FileInfo fileInfo = null, string iviewCommand = null, string outputFile = null, string command = null) {

        if (command == null)
        {
            // Wallsides and walltops are forced to .jpg, other types keep imageType. E.g.
            // castlefloor2.png gives "<exe>" "<in>\castlefloor2.png" /resize=(256,256) /rotate_l
            // /convert "<out>\Floor1.png".
            command = String.Format(commandString, irfanview, inputDirectory, fileInfo.Name, iviewCommand, outputDirectory, outputFile, (type == "wallside" || type == "walltop") ? ".jpg" : imageType);
        }
        else
        {
            command = @"""" + irfanview + @""" " + command;
        }

        if (isVerbose)
        {
            Logfile.LogInfo("Running: {0}", command);
        }

        using Process proc = new Process();

        // The executable goes in FileName, and the command after its quoted path and a space in
        // Arguments.
        proc.StartInfo.FileName = irfanview;
        // Both modes begin with the quoted executable and a space, so skipping Length + 3
        // characters (two quotes and the space) leaves only the switches.
        proc.StartInfo.Arguments = command.Substring(irfanview.Length + 3);
        proc.StartInfo.CreateNoWindow = true;
        proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        proc.StartInfo.UseShellExecute = false;
        proc.StartInfo.RedirectStandardError = true;
        proc.StartInfo.RedirectStandardOutput = true;
        
        // Set our event handler to asynchronously read the standard output.
        StringBuilder stdOutput = new StringBuilder();
        // Standard output is drained by this handler while standard error is read to the end
        // synchronously, so neither pipe fills up and stalls the child.
        proc.OutputDataReceived += delegate (System.Object sender, DataReceivedEventArgs args)
            {
                stdOutput.AppendLine(args.Data);
            };

        string stdError = null;
        try
        {
            proc.Start();
            proc.BeginOutputReadLine();
            stdError = proc.StandardError.ReadToEnd();
            // The parameterless WaitForExit also waits for the asynchronous output handler to
            // finish, so stdOutput is complete afterwards.
            proc.WaitForExit();
        }
        catch (Exception e)
        {
            // The start or read failure propagates out of RunInfanview; no caller here catches it,
            // so it ends the run.
            throw new Exception(e.Message, e);
        }

        // Short circuit everything if it all went ok
        if (proc.ExitCode == 0)
        {
            string output = stdOutput.ToString();
            if (output.Trim().Length > 0)
            {
                Logfile.Write(output.Trim());
            }
            return proc.ExitCode;
        }

        StringBuilder errorSummary = new StringBuilder();

        if (!string.IsNullOrEmpty(stdError))
        {
            errorSummary.AppendLine(stdError);
        }

        if (stdOutput.Length != 0)
        {
            errorSummary.AppendLine("Std output:");
            errorSummary.AppendLine(stdOutput.ToString());
        }

        // Atlas commands pass no file, so they get the generic message; both branches add to the
        // error count.
        if (fileInfo == null)
        {
            Logfile.LogError("Command failed: {0}", errorSummary);
        }
        else
        {
            Logfile.LogError("Unable to convert {0} RC={1}: {2}", fileInfo.Name, proc.ExitCode, errorSummary);
        }

        return proc.ExitCode;
    }
}
