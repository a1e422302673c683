// Stand-in for R2API's SkinIDRS: keeps each skin's item display overrides.
using System.Collections.Generic;
using RoR2;

namespace R2API
{
    public static class SkinIDRS
    {
        private static readonly Dictionary<(SkinDef, ItemDef), DisplayRuleGroup> overrides = new Dictionary<(SkinDef, ItemDef), DisplayRuleGroup>();

        public static void AddGroupOverride(SkinDef skinDef, ItemDef item, DisplayRuleGroup group) => overrides[(skinDef, item)] = group;

        // Stand-in only: the override the game would show for that item on that skin.
        public static DisplayRuleGroup? GetGroupOverride(SkinDef skinDef, ItemDef item) => overrides.TryGetValue((skinDef, item), out var group) ? group : (DisplayRuleGroup?)null;
    }
}
