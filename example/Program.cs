// The start: plays the game's part. It lays out a game folder (GameData with both parts, their
// data, Kerbal Konstructs and Harmony), boots the game stand-in, starts a career save and reads
// typed commands, one a line, from a file or standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace KerbinHighwaysExample
{
    public static class Program
    {
        /// <summary>
        /// Commands come from the file named by the first argument, else from standard input; lines
        /// are trimmed, blank ones and those starting with # are skipped, and each other line is
        /// echoed after "&gt; " and run. Input ends at end of file or at quit, with exit code 0
        /// either way.
        /// </summary>
        public static int Main(string[] args)
        {
            var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            Session.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game"));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                if (!Session.Run(line)) break;
            }
            return 0;
        }
    }

    public static class Session
    {
        /// <summary>Copies both parts, their GameData, the hosts' add-ons and any extra GameData into a fresh game folder and boots it.</summary>
        public static void Start(string root, string extraGameData = null)
        {
            // Deleting the folder also removes its saves, so StartCareer below always creates a
            // new career rather than resuming one.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "KerbinHighways.sln"))) repo = Path.GetDirectoryName(repo.TrimEnd('/', '\\'));
            string gameData = Path.Combine(root, "GameData");
            Copy(Path.Combine(repo, "KerbinHighways", "GameData"), gameData);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Plugin(bin, "KerbinHighways.dll", gameData, "KerbinHighways");
            Plugin(bin, "KerbinHighwaysConnected.dll", gameData, "KerbinHighwaysConnected");
            Plugin(bin, "KerbalKonstructs.dll", gameData, "KerbalKonstructs");
            // Boot loads DLLs in ordinal path order, so the one under 000_Harmony comes before the
            // others.
            Plugin(bin, "0Harmony.dll", gameData, "000_Harmony");
            // Copied last with overwrite on, so its files replace same-named ones copied above.
            if (extraGameData != null) Copy(extraGameData, gameData);
            GameLoop.Boot(root);
            // The game shows its main menu for a frame before a save starts, so its add-ons start.
            GameLoop.Frames(1);
            GameLoop.StartCareer("example");
            GameLoop.Frames(1);
        }

        static void Plugin(string bin, string file, string gameData, string folder)
        {
            string plugins = Path.Combine(gameData, folder, "Plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(Path.Combine(bin, file), Path.Combine(plugins, file), true);
        }

        static void Copy(string from, string to)
        {
            foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(dir.Replace(from, to));
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) File.Copy(file, file.Replace(from, to), true);
        }

        /// <summary>Runs one typed command; false on quit.</summary>
        public static bool Run(string line)
        {
            // Splits at the first space only, so rest keeps its inner spaces for type and param to
            // split again.
            var words = line.Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "scene":
                    GameLoop.LoadScene(rest == "flight" ? GameScenes.FLIGHT : rest == "spacecentre" ? GameScenes.SPACECENTER : GameScenes.MAINMENU);
                    break;
                // Parse failures here and in the commands below are not caught, so a malformed
                // argument ends the program with an exception.
                case "frames": GameLoop.Frames(int.Parse(rest)); break;
                case "show": Console.Write(GUIRecord.Describe()); break;
                case "click": GUIRecord.Press(rest); GameLoop.Frames(1); break;
                case "type":
                    var field = rest.Split(new[] { ' ' }, 2);
                    // For example "type 2 abc" types abc into field 2; with no text after the
                    // index the field gets the empty string.
                    GUIRecord.Type(int.Parse(field[0]), field.Length > 1 ? field[1] : "");
                    GameLoop.Frames(1);
                    break;
                case "key":
                    // Names split on + are matched to KeyCode ignoring case, with alt meaning
                    // LeftAlt: "key alt+h" holds LeftAlt and H together for one frame.
                    var keys = rest.ToLowerInvariant().Split('+').Select(k => k == "alt" ? KeyCode.LeftAlt : (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                    Input.HoldForOneFrame(keys);
                    GameLoop.Frames(1);
                    break;
                case "toolbar": GameLoop.PressToolbar(int.Parse(rest)); GameLoop.Frames(1); break;
                case "pick": KerbalKonstructs.KKClicks.Pick(rest); GameLoop.Frames(1); break;
                case "vessel":
                    // The invariant culture makes a dot the decimal point on any locale.
                    var d = rest.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    Universe.MoveVessel(d[0], d[1], d[2]);
                    GameLoop.Frames(1);
                    break;
                case "param":
                    var set = rest.Split(new[] { ' ' }, 2); var key = set[0].Split('.');
                    // Page.field names a type in the KerbinHighways namespace of HighwaysSave's
                    // assembly and one of its public fields; the page object comes from the
                    // current game's CustomParams<T>() called through reflection.
                    var pageType = typeof(KerbinHighways.HighwaysSave).Assembly.GetType("KerbinHighways." + key[0], true);
                    var page = typeof(GameParameters).GetMethod("CustomParams").MakeGenericMethod(pageType).Invoke(HighLogic.CurrentGame.Parameters, null);
                    var setting = pageType.GetField(key[1]);
                    // With a value, the text is converted to the field's type and stored; the
                    // field is printed either way.
                    if (set.Length > 1) setting.SetValue(page, Convert.ChangeType(set[1], setting.FieldType, CultureInfo.InvariantCulture));
                    Console.WriteLine(set[0] + " = " + Convert.ToString(setting.GetValue(page), CultureInfo.InvariantCulture));
                    break;
                case "find":
                    // Matches the argument inside the object name and mesh name joined by a space;
                    // an empty argument lists every mesh.
                    foreach (var f in UnityEngine.Object.FindObjectsOfType<MeshFilter>().Where(f => f.sharedMesh != null && (f.name + " " + f.sharedMesh.name).Contains(rest)))
                        Console.WriteLine("  " + f.name + " · " + f.sharedMesh.name + " · " + f.sharedMesh.vertexCount + " vertices · " + f.sharedMesh.bounds + (f.GetComponent<MeshRenderer>()?.enabled == false ? " · hidden" : ""));
                    break;
                case "save": GameLoop.QuickSave(); break;
                case "load": GameLoop.QuickLoad(); break;
                case "quit": return false;
                default: Console.WriteLine("Unknown command: " + words[0]); break;
            }
            return true;
        }
    }
}
