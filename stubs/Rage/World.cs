// Stand-in for RAGE Plugin Hook's World (queries over the stand-in's entities) and
// InitializationFile (a real ini file on disk).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rage
{
    public static class World
    {
        /// <summary>There is no street map: the nearest street point is the point itself (never Zero).</summary>
        public static Vector3 GetNextPositionOnStreet(Vector3 position) =>
            position == Vector3.Zero ? Sim.PlayerStart : position;

        /// <summary>
        /// Gives the point's own height. RAGE Plugin Hook asks the game for the ground below, which
        /// can give null.
        /// </summary>
        public static float? GetGroundZ(Vector3 position, bool ignoreWater = false, bool considerObjects = false) => position.Z;

        public static Ped[] GetAllPeds() => Sim.Entities.OfType<Ped>().ToArray();

        public static Vehicle[] GetAllVehicles() => Sim.Entities.OfType<Vehicle>().ToArray();

        public static Entity[] GetEntities(Vector3 position, float radius, GetEntitiesFlags flags) =>
            Sim.Entities.Where(e => e.DistanceTo(position) <= radius &&
                ((e is Ped && (flags & (GetEntitiesFlags.ConsiderHumanPeds | GetEntitiesFlags.ConsiderAllPeds)) != 0) ||
                 (e is Vehicle && (flags & GetEntitiesFlags.ConsiderAllVehicles) != 0) ||
                 (e is Object && (flags & GetEntitiesFlags.ConsiderAllObjects) != 0))).ToArray();
    }

    /// <summary>An ini file: [Section] lines and key=value lines; a missing or unparsable key gives the default.</summary>
    public sealed class InitializationFile
    {
        private readonly string _path;

        public InitializationFile(string path) { _path = path; }

        public void Write(string section, string key, string value)
        {
            List<string> lines = File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();
            int start = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                start = lines.Count - 1;
            }
            int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
            if (end < 0) end = lines.Count;
            int existing = lines.FindIndex(start + 1, end - start - 1, l => KeyOf(l) == key);
            if (existing >= 0) lines[existing] = key + "=" + value;
            else lines.Insert(end, key + "=" + value);
            string folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllLines(_path, lines);
        }

        public string ReadString(string section, string key, string defaultValue) => Read(section, key) ?? defaultValue;

        public bool ReadBoolean(string section, string key, bool defaultValue) =>
            bool.TryParse(Read(section, key), out bool value) ? value : defaultValue;

        public int ReadInt32(string section, string key, int defaultValue) =>
            int.TryParse(Read(section, key), out int value) ? value : defaultValue;

        public float ReadSingle(string section, string key, float defaultValue) =>
            float.TryParse(Read(section, key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value) ? value : defaultValue;

        public T ReadEnum<T>(string section, string key, T defaultValue) where T : struct =>
            Enum.TryParse(Read(section, key), true, out T value) && Enum.IsDefined(typeof(T), value) ? value : defaultValue;

        private string Read(string section, string key)
        {
            if (!File.Exists(_path)) return null;
            bool inSection = false;
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                    inSection = line.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
                else if (inSection && KeyOf(line) != null && KeyOf(line).Equals(key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return null;
        }

        private static string KeyOf(string line)
        {
            int equals = line.IndexOf('=');
            return equals < 0 ? null : line.Substring(0, equals).Trim();
        }
    }
}
