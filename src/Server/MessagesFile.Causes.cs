using System;

namespace Skald.Server
{
    internal static partial class MessagesFile
    {
        /// <summary>
        /// A cause as the file names it: one of the game's hit type names, as DefaultText writes
        /// them, in any case. Numbers are not names, so "3" is refused rather than read as a cause.
        /// </summary>
        private static bool TryCause(string name, out HitData.HitType type)
        {
            foreach (string known in Enum.GetNames(typeof(HitData.HitType)))
            {
                if (string.Equals(known, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    type = (HitData.HitType)Enum.Parse(typeof(HitData.HitType), known);
                    return true;
                }
            }
            type = HitData.HitType.Undefined;
            return false;
        }
    }
}
