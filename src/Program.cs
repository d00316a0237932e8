/*
 * Runs a console helper that checks a remote version string, may hand off to an updater, prints
 * release statistics and notes from the GitHub releases API, and then polls keyboard and mouse
 * state to send simulated key presses. Every setting comes from settings.json in the working
 * directory. Missing keys are added one at a time, and the process restarts itself after each
 * addition. After that, Main loops every 10 ms and acts only while the foreground window title
 * contains a fixed substring. In the loop, two flags track a press of the edit key followed by a
 * left-button press. Releasing the left button then sends the edit key again after a configured
 * delay. A separate latched reset key sends edit, right click and edit in sequence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace EditOnRelease
{
internal class Program
{
    /// <summary>
    /// Compared by exact string equality against the server response. It is also passed to the
    /// updater as "-version" and shown in the console title.
    /// </summary>
    private static string currentVersion = "V1.41";

    /// <summary>
    /// Upper bound this build accepts. When the server reports this version or a higher one, the
    /// user is told to redownload and no update is attempted.
    /// </summary>
    private static string maxVersion = "V1.50";

    /// <summary>
    /// Kept as a string. Only the exact value "true" stops a version mismatch from launching the
    /// updater.
    /// </summary>
    private static string testBuild = "false";
    /// <summary>
    /// The result is negative when the key is down at the moment of the call, because the high bit
    /// is set. The loop tests for this both with "&lt; 0" and with "&amp; 0x8000".
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll", EntryPoint = "keybd_event")]
    public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, IntPtr dwExtraInfo);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    private const int KEYEVENTF_KEYDOWN = 0;

    private const int KEYEVENTF_KEYUP = 2;

    private const int WM_MOUSEWHEEL = 522;

    private const int WM_KEYDOWN = 256;

    private const int WM_KEYUP = 257;

    private const int WM_GETTEXT = 13;

    private const int maxWindowTitleLength = 256;

    [DllImport("user32.dll")]
    private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    [DllImport("user32.dll")]
    public static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, IntPtr dwExtraInfo);

    /// <summary>
    /// Both failure branches only return after a key press, so Main continues with startup even if
    /// the server is unreachable or too new.
    /// </summary>
    private static void CheckForUpdates()
    {
        // Blocks on the async download, so startup waits until the request completes or fails.
        string serverVersion = GetServerVersion().Result;

        if (serverVersion != null)
        {
            // IsNewerVersion also returns true for equal versions. A server reply of "V1.50"
            // therefore takes this branch too.
            if (IsNewerVersion(serverVersion, maxVersion))
            {
                Console.WriteLine("Server version is newer than the max version of your current App");
                Console.WriteLine("Please redownload from https://github.com/example-dev/OG-Fortnite-BetterEditing/releases/tag/" + serverVersion);
                Console.ReadKey();
                return;
            }

            // Any difference triggers the updater, including a server version older than
            // currentVersion.
            if (serverVersion != currentVersion && testBuild != "true")
            {
                Console.WriteLine("BetterEditing is updating, please wait!");
                StartUpdater();
            }
        }
        else
        {
                Console.WriteLine("Failed to retrieve server version. Please check your internet connection.");
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();

            return;
        }
    }
    /// <summary>
    /// Sends one request and sums download_count over every asset of every release it returns. Any
    /// network or parse error is printed instead of thrown.
    /// </summary>
    private static void PrintTotalDownloads()
    {
        string apiUrl = "https://api.github.com/repos/example-dev/OG-Fortnite-BetterEditing/releases";

        try
        {
            using (WebClient client = new WebClient())
            {
                // The GitHub API rejects requests that carry no User-Agent header.
                client.Headers.Add("User-Agent", "request");

                JArray releasesArray = JArray.Parse(client.DownloadString(apiUrl));
                int totalDownloads = 0;

                foreach (JObject release in releasesArray)
                {
                    JArray assetsArray = (JArray)release["assets"];

                    foreach (JObject asset in assetsArray)
                    {
                        totalDownloads += (int)asset["download_count"];
                    }
                }

                Console.WriteLine($"Theres a total of {totalDownloads} downloads, Thank you <3");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("An error occurred while fetching total downloads: " + ex.Message);
        }
    }

    /// <summary>
    /// Prints each release's body text in the order the API returns the releases. A failure partway
    /// through keeps the lines already printed.
    /// </summary>
    private static void PrintReleaseBodies()
    {
        string apiUrl = "https://api.github.com/repos/example-dev/OG-Fortnite-BetterEditing/releases";

        try
        {
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("User-Agent", "request");

                JArray releasesArray = JArray.Parse(client.DownloadString(apiUrl));

                foreach (JObject release in releasesArray)
                {
                    string body = release["body"].ToString();
                    Console.WriteLine("- " + body);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("An error occurred while fetching release bodies: " + ex.Message);
        }
    }



    /// <summary>
    /// Returns true when version1 is greater than or equal to version2. Each dot-separated part is
    /// compared as an integer, and a missing part counts as 0. Example: "V1.41" against "V1.50"
    /// gives parts 1,41 and 1,50. The first parts tie, and 41 &lt; 50 returns false. Because parts
    /// are numeric, "V1.5" counts as older than "V1.41".
    /// </summary>
    private static bool IsNewerVersion(string version1, string version2)
    {
        string[] parts1 = version1.Split('.');
        string[] parts2 = version2.Split('.');

        for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
        {
            // TrimStart removes leading 'V' characters from every part, not just the first. A part
            // that is still not an integer makes int.Parse throw.
            int part1 = i < parts1.Length ? int.Parse(parts1[i].TrimStart('V')) : 0;
            int part2 = i < parts2.Length ? int.Parse(parts2[i].TrimStart('V')) : 0;

            if (part1 > part2)
            {
                return true;
            }
            else if (part1 < part2)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the raw response body, or null after printing the error. The body is later compared
    /// verbatim with currentVersion.
    /// </summary>
    private static async Task<string> GetServerVersion()
    {
        try
        {
            using (WebClient client = new WebClient())
            {
                return await client.DownloadStringTaskAsync("http://updates.example:21682/EditingVersion");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error retrieving server version: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Starts the updater from the application's base directory and immediately kills this process.
    /// Nothing after CheckForUpdates runs in this instance.
    /// </summary>
    private static void StartUpdater()
    {
        string updaterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BetterEditingUpdater.exe");
        string arguments = $"-version {currentVersion}";
        Process.Start(updaterPath, arguments);
        Process.GetCurrentProcess().Kill();
    }

    /// <summary>
    /// Spins on Console.KeyAvailable until Up or Down arrow is pressed, returning 1 or -1. Other
    /// keys are read and discarded, and the loop never sleeps.
    /// </summary>
    public static int GetMouseWheelDelta()
    {
        int mouseWheelDelta = 0;

        while (true)
        {
            if (Console.KeyAvailable)
            {
                ConsoleKeyInfo keyInfo = Console.ReadKey(true);

                if (keyInfo.Key == ConsoleKey.UpArrow)
                {
                    mouseWheelDelta = 1;
                    break;
                }
                else if (keyInfo.Key == ConsoleKey.DownArrow)
                {
                    mouseWheelDelta = -1;
                    break;
                }
            }
        }

        return mouseWheelDelta;
    }
/// <summary>
/// Adds a missing keybind, rewrites the whole file, launches a new instance of the entry assembly
/// and exits. At most one key is added per run. A file missing all four defaults checked in Main
/// takes four restarts to complete. A file with no "Keybinds" object makes the cast yield null and
/// the lookup throw.
/// </summary>
private static void AddKeybindIfNotExists(string keybindName, string defaultKey)
{
    JObject json = JObject.Parse(File.ReadAllText("settings.json"));
    JObject keybinds = (JObject)json["Keybinds"];

    if (!keybinds.ContainsKey(keybindName))
    {
        keybinds.Add(keybindName, defaultKey);
        json["Keybinds"] = keybinds;

        File.WriteAllText("settings.json", json.ToString());
        Console.WriteLine($"Added keybind: {keybindName} - {defaultKey}");

        Process.Start(Assembly.GetEntryAssembly().Location);
        Environment.Exit(0);
    }
}
/// <summary>
/// Same restart-on-add flow for the "Settings" object, storing a boolean default.
/// </summary>
private static void AddSettingIfNotExists(string settingName, bool defaultValue)
{
    JObject json = JObject.Parse(File.ReadAllText("settings.json"));
    JObject settings = (JObject)json["Settings"];

    if (!settings.ContainsKey(settingName))
    {
        settings.Add(settingName, defaultValue);
        json["Settings"] = settings;

        File.WriteAllText("settings.json", json.ToString());
        Console.WriteLine($"Added keybind: {settingName} - {defaultValue}");

        Process.Start(Assembly.GetEntryAssembly().Location);
        Environment.Exit(0);
    }
}
    private static void update()
    {
        Thread.Sleep(5000);
        CheckForUpdates();
    }

    private static void Main(string[] args)
    {
        // Runs before anything is printed. It may end this process by handing off to the updater.
        CheckForUpdates();

        Console.Title = "BetterEditing - " + currentVersion;

        Console.ForegroundColor = ConsoleColor.Blue;
        Console.WriteLine("Edit On Release " + currentVersion + " - Made By DevOne & DevTwo");
        Console.ResetColor();

        Console.WriteLine("Works on any version from chapter 1, works on chapter 2 if edit on release is disabled ingame.");
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine("!!!Make Sure Reset Edit Building is set to Right Mouse Click inside fortnite settings!!! (only if Fast Reset is enabled)");
        Console.ResetColor();

        Console.ForegroundColor= ConsoleColor.DarkYellow;
        Console.WriteLine("Bans are not our fault, use this at own risk (chances are very low you will get banned)");
        Console.ResetColor( );

        Console.WriteLine("https://discord.example/invite (hold ctrl to open link)");
        Console.WriteLine("------------------------------------------");

        Console.ForegroundColor = ConsoleColor.Blue;
        PrintTotalDownloads();
        Console.ResetColor();



        Console.WriteLine(@"------------------------------------------");


        // Parsed before the Add calls below. This is still consistent, because any call that
        // changes the file restarts the process before these objects are used.
        JObject json = JObject.Parse(File.ReadAllText("settings.json"));

        JObject keybinds = (JObject)json["Keybinds"];

        JObject settings = (JObject)json["Settings"];


        AddKeybindIfNotExists("SecondaryEditKeybind", "H");
        AddSettingIfNotExists("ShowKeybindsInConsole", false);
        AddSettingIfNotExists("TurboBuildEnabled", false);
        AddKeybindIfNotExists("placeBuildKeybind", "LeftMouseButton");


        // Milliseconds to sleep before sending the edit key on release. A missing Delay,
        // FastEditReset or LogInput entry makes these casts throw.
        int delay = (int)settings["Delay"];
        

        bool fastReset = (bool)settings["FastEditReset"];
        bool logInput = (bool)settings["LogInput"];
        bool ShowKeybindsInConsole = (bool)settings["ShowKeybindsInConsole"];
        bool turboBuildEnabled = (bool)settings["TurboBuildEnabled"];


        // Only the first character of each binding is used later, cast as a virtual-key code. "E"
        // gives 0x45, the E key, while a lowercase "e" gives 0x65, a different code.
        string editKey = keybinds["Edit"].ToString();
        string primaryBuildKey = keybinds["placeBuildKeybind"].ToString();

        string resetKey = keybinds["FastReset"].ToString();

        string secondaryEditKey = keybinds["SecondaryEditKeybind"].ToString();

        string wallKey = keybinds["Wall"].ToString();
        string floorKey = keybinds["Floor"].ToString();
        string pyramidKey = keybinds["Pyramid"].ToString();
        string rampKey = keybinds["Ramp"].ToString();

        // Removes the non-building bindings from the in-memory object only, so every remaining
        // entry becomes a build key. The file is not changed.
        keybinds.Remove("Edit");
        keybinds.Remove("FastReset");
        keybinds.Remove("SecondaryEditKeybind");
        keybinds.Remove("placeBuildKeybind");



        Console.WriteLine("Edit Keybind: " + editKey);
        Console.WriteLine("Fast Reset Keybind: " + resetKey);


        // One character per remaining binding. An empty binding string would throw here.
        char[] buildKeys = new char[keybinds.Count];
        int index = 0;
        foreach (var keybind in keybinds)
        {
            buildKeys[index++] = keybind.Value.ToString()[0];
            if (ShowKeybindsInConsole == true)
            {
                Console.WriteLine($"{keybind.Key} Keybind: {keybind.Value}");
            }
        }

        Console.ForegroundColor= ConsoleColor.Red;
        Console.WriteLine("Keybinds can be changed in settings.json"); 
        Console.ResetColor( );

        Console.WriteLine(@"------------------------------------------");
        Console.ForegroundColor =ConsoleColor.Red;
        Console.WriteLine("CHANGELOG"); 
        Console.ResetColor () ;
        Console.WriteLine(@"------------------------------------------");

        PrintReleaseBodies();

        

        // secondStateChange marks that edit mode was entered through the edit key or the secondary
        // key. firstStateChange marks that the left button went down afterwards. Both are cleared
        // by a build key, a right click, the two fixed keys, or a completed trigger.
        bool firstStateChange = false;
        bool secondStateChange = false;
        bool hasReset = false;
        // Lets the window title be read only when the foreground window changes, not on every
        // tick.
        IntPtr lastForegroundWindow = IntPtr.Zero;
        bool isFortniteActive = false;
        bool mWheel = false;

        while (true)
        {
            bool anyBuildKeyPressed = false;


            IntPtr foregroundWindow = GetForegroundWindow();
            if (lastForegroundWindow != foregroundWindow)
            {
                lastForegroundWindow = foregroundWindow;
                Thread.Sleep(100);
                StringBuilder windowTitle = new StringBuilder(maxWindowTitleLength);
                GetWindowText(foregroundWindow, windowTitle, windowTitle.Capacity);
                if (logInput == true)
                {
                    Console.WriteLine($"Current Tab: {windowTitle}");
                }
                if (windowTitle.ToString().Contains("Fortnite"))
                {
                    isFortniteActive = true;
                }
                else
                {
                    isFortniteActive = false;
                }
            }

            // Any build key held down cancels a pending edit and skips all edit handling for this
            // tick.
            foreach (char key in buildKeys)
            {

                if (GetAsyncKeyState(key) < 0)
                {
                    secondStateChange = false;
                    firstStateChange = false;
                    anyBuildKeyPressed = true;
                    break;
                }
            }




            // hasReset latches so that holding the reset key fires the sequence once. The reset
            // key must be released before it can fire again.
            if (GetAsyncKeyState(resetKey[0]) < 0 && fastReset && !hasReset)
            {

                if (isFortniteActive == true)
                {

                    hasReset = true;

                    if (logInput == true)
                    {
                        Console.WriteLine("FastReset Triggered!");
                    }

                    // Sends edit, right click, then edit, with 10 ms between steps.
                    SimulateKeyPress((byte)editKey[0]);
                    Thread.Sleep(10);
                    SimulateRightMouseClick();
                    Thread.Sleep(10);
                    SimulateKeyPress((byte)editKey[0]);
                }
            }

            // The latch clears only while the target window is active. Releasing the key elsewhere
            // leaves fast reset disabled until the key is released again in that window.
            if (GetAsyncKeyState(resetKey[0]) >= 0 && hasReset)
            {
                if (isFortniteActive == true)
                {
                    hasReset = false;
                }
            }
            if (anyBuildKeyPressed == false)
            {
                if (isFortniteActive == true)
                {

                    // Two fixed virtual-key codes also cancel a pending edit.
                    if ((GetAsyncKeyState(0x78) & 0x8000) != 0 && !mWheel)
                    {
                        secondStateChange = false;
                        firstStateChange = false;
                    }
                    else if ((GetAsyncKeyState(0x79) & 0x8000) != 0 && !mWheel)
                    {
                        secondStateChange = false;
                        firstStateChange = false;
                    }
                    if (GetAsyncKeyState(editKey[0]) < 0 && !firstStateChange && !secondStateChange)
                    {
                        secondStateChange = true;
                    }

                    // 0x01 is the left mouse button virtual-key code. A press counts only after
                    // edit mode was entered.
                    if ((GetAsyncKeyState(0x01) & 0x8000) != 0 && !firstStateChange && secondStateChange)
                    {
                        firstStateChange = true;
                    }

                    // Example with Delay 20: press the edit key, press left, release left. The
                    // loop sleeps 20 ms, sends the edit key once, and resets both flags.
                    if ((GetAsyncKeyState(0x01) & 0x8000) == 0 && firstStateChange == true && secondStateChange == true)
                    {
                        Thread.Sleep(delay);
                        if (logInput == true)
                        {
                            Console.WriteLine("Triggered edit on release");
                        }
                        SimulateKeyPress((byte)editKey[0]);
                        secondStateChange = false;
                        firstStateChange = false;
                    }
                    // The secondary key opens edit mode itself by sending the edit key, then
                    // follows the same press-and-release flow below.
                    if (GetAsyncKeyState(secondaryEditKey[0]) < 0 && !firstStateChange && !secondStateChange)
                    {
                        SimulateKeyPress((byte)editKey[0]);
                        secondStateChange = true;
                    }

                    if ((GetAsyncKeyState(0x01) & 0x8000) != 0 && !firstStateChange && secondStateChange)
                    {
                        firstStateChange = true;
                    }

                    if ((GetAsyncKeyState(0x01) & 0x8000) == 0 && firstStateChange == true && secondStateChange == true)
                    {
                        Thread.Sleep(delay);
                        if (logInput == true)
                        {
                            Console.WriteLine("Triggered edit on release");
                        }
                        SimulateKeyPress((byte)editKey[0]);
                        secondStateChange = false;
                        firstStateChange = false;
                    }
                }
            }

            // Checked regardless of which window is active, so a right click always cancels a
            // pending edit.
            if (GetAsyncKeyState(0x02 /* Right Mouse */) < 0)
            {
                secondStateChange = false;
                firstStateChange = false;
            }

            // Sets the polling interval. Input shorter than about 10 ms can be missed.
            Thread.Sleep(10);
        }
    }



    /// <summary>
    /// Down and up are sent back-to-back with no pause between them.
    /// </summary>
    public static void SimulateKeyPress(byte keyCode)
    {
        keybd_event(keyCode, 0, KEYEVENTF_KEYDOWN, IntPtr.Zero);
        keybd_event(keyCode, 0, KEYEVENTF_KEYUP, IntPtr.Zero);
    }

    /// <summary>
    /// Sends a left button-down flag followed by a button-up flag at the current cursor position.
    /// </summary>
    public static void SimulateLeftMouseClick()
    {
        mouse_event(0x02, 0, 0, 0, IntPtr.Zero);
        mouse_event(0x04, 0, 0, 0, IntPtr.Zero);
    }

    /// <summary>
    /// Same as the left click but with the right-button flags. It is used by fast reset.
    /// </summary>
    public static void SimulateRightMouseClick()
    {
        mouse_event(0x08, 0, 0, 0, IntPtr.Zero);
        mouse_event(0x10, 0, 0, 0, IntPtr.Zero);
    }
}
}
