// A stand-in for the game engine: Application (paths, platform, frame rate, quitting) and RuntimePlatform.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>The platform the game runs on.</summary>
    public enum RuntimePlatform
    {
        /// <summary>A Linux player, which the stand-in reports.</summary>
        LinuxPlayer = 13
    }

    /// <summary>Information about the running game and control over it.</summary>
    public static class Application
    {
        /// <summary>The environment variable that, when set, names the persistent data folder.</summary>
        public const string PersistentDataPathVariable = "UNITY_PERSISTENT_DATA_PATH";

        /// <summary>
        /// Set by <see cref="Quit"/>; the host's frame loop reads it and stops.
        /// </summary>
        public static bool QuitRequested;

        private static int frameRate = -1;

        /// <summary>
        /// A folder for data that outlives the process: the folder named by the environment variable
        /// UNITY_PERSISTENT_DATA_PATH (read on every access), else "unity-standin/persistent" under the
        /// system temp folder. The folder is created when it is read.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(PersistentDataPathVariable);
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Path.GetTempPath(), "unity-standin", "persistent");
                }
                path = Path.GetFullPath(path);
                if (path.Length > 1)
                {
                    path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>The folder of the game's data: the folder the program runs from.</summary>
        public static string dataPath
        {
            get
            {
                string path = AppContext.BaseDirectory;
                if (path.Length > 1)
                {
                    path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
                return path;
            }
        }

        /// <summary>The engine version string.</summary>
        public static string unityVersion
        {
            get { return "6000.0.0f1"; }
        }

        /// <summary>The platform; always <see cref="RuntimePlatform.LinuxPlayer"/>.</summary>
        public static RuntimePlatform platform
        {
            get { return RuntimePlatform.LinuxPlayer; }
        }

        /// <summary>Whether the game is playing; always true.</summary>
        public static bool isPlaying
        {
            get { return true; }
        }

        /// <summary>The frame rate the game asks for; -1 means the platform default. Only held.</summary>
        public static int targetFrameRate
        {
            get { return frameRate; }
            set { frameRate = value; }
        }

        /// <summary>Asks the game to end: sets <see cref="QuitRequested"/>, which the host loop reads.</summary>
        public static void Quit()
        {
            QuitRequested = true;
        }
    }
}
