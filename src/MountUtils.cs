/*
 * Decides whether a unit is a mount by normalising its object name, then its blueprint base's
 * name, and searching each for any of five key substrings.
 */
using Landfall.TABS;

namespace SmarterAI
{
    public static class MountUtils
    {
        static readonly string[] MountNameKeys =
        { "horse", "raptor", "chariot", "elephant", "mammoth" };

        public static string Normalize(string name)
        {
            // Null or empty names become an empty string, which matches no key.
            if (string.IsNullOrEmpty(name)) return "";
            return name.ToLowerInvariant()
                       .Replace("prefabs_vb", "")
                       .Replace("unitbases_vb", "")
                       .Replace("(clone)", "")
                       .Trim();
        }

        public static bool IsMount(Unit unit)
        {
            if (unit == null) return false;
            string n = Normalize(unit.name);
            for (int i = 0; i < MountNameKeys.Length; i++)
                if (n.Contains(MountNameKeys[i])) return true;
            // The blueprint is consulted only when the unit's own name matches nothing, and any
            // exception raised while reading it is swallowed and reported as not a mount.
            try
            {
                if (unit.unitBlueprint != null && unit.unitBlueprint.UnitBase != null)
                {
                    string u = Normalize(unit.unitBlueprint.UnitBase.name);
                    for (int i = 0; i < MountNameKeys.Length; i++)
                        if (u.Contains(MountNameKeys[i])) return true;
                }
            }
            catch { }
            return false;
        }
    }
}
