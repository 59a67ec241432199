/*
 * Turns a death's hit type, the player's name and an optional killer into one line of flavour
 * text. Three swappable tables feed it: a catalog of lines per hit type, a fallback list for hit
 * types the catalog lacks or leaves empty, and a killer table keyed by lower-case fragments of
 * enemy prefab keys. Use installs new tables, with null restoring the built-in one, and then calls
 * Phrases.Reset. Pick picks a pool from the hit type, appends matching killer lines for enemy
 * hits, hands the pool and a key naming it to Phrases.Pick, and only then fills the {player} and
 * {killer} placeholders. AllLines and CategoryCount read whichever tables are active at the time.
 */
using System;
using System.Collections.Generic;

namespace Skald.Server
{
    // Deaths, in Viking voice.
    //
    // Catalogued by how a player actually died, against the game's own hit types.
    // Lines in a category suit every death of that kind, so many of them never name a killer.
    //
    // Killer-specific lines are added to the pool only for enemy hits whose prefab key
    // matches an entry in the signature table.
    internal static class DeathMessages
    {
        /// <summary>
        /// Built-in lines for deaths the active catalog cannot place, either because the hit type
        /// has no entry or because its entry is an empty array. Each of the ten lines names only
        /// {player}, so they read cleanly with or without a known killer. A {killer} placeholder
        /// put in a custom fallback list would still be filled by Pick, with "something unseen"
        /// when the killer name is null or empty.
        /// </summary>
        private static readonly string[] DefaultFallback = new string[]
        {
            "{player} died in a way the sagas decline to record.",
            "{player} stopped living, abruptly and without ceremony.",
            "Something unspeakable happened to {player}. The details are missing.",
            "{player} was returned to the soil by unclear means.",
            "{player} has been erased from the working day.",
            "{player} died in a manner the skalds refuse to describe.",
            "{player} stopped, for reasons unrecorded.",
            "Something got {player}. Nobody knows what.",
            "{player} has left the world by an unclear exit.",
            "{player} is dead. The details did not survive either."
        };

        /// <summary>
        /// Built-in lines keyed by the game's HitData.HitType; 24 causes are listed, and any hit
        /// type not listed here falls through to the fallback list. Only the EnemyHit and PlayerHit
        /// lists use {killer}; the rest name only {player}, some of them twice, which is why Pick
        /// replaces every occurrence rather than the first. EnemyHit is also the one cause whose
        /// list can be extended by killer-specific lines from the signature table.
        /// </summary>
        private static readonly Dictionary<HitData.HitType, string[]> DefaultCatalog = new Dictionary<HitData.HitType, string[]>
        {
            { HitData.HitType.EnemyHit, new string[]
            {
                "{player} was opened from collarbone to hip by {killer}.",
                "{killer} beat {player} into a shape no helmet was designed for.",
                "{player} was murdered by {killer}, thoroughly and with evident enthusiasm.",
                "{killer} removed {player} from the inside out and left the packaging.",
                "{player} was folded backwards by {killer} until something important gave way.",
                "{killer} introduced {player} to their own skeleton.",
                "{player} was chewed, considered, and discarded by {killer}.",
                "{killer} rearranged {player} into an abstract piece.",
                "{player} was hollowed out by {killer} with unsettling precision.",
                "{killer} pulped {player} into something the crows will argue over.",
                "{player} came apart in {killer}'s grip like wet bread.",
                "{killer} struck {player} hard enough to redistribute them across the biome.",
                "{player} was disassembled by {killer} in the wrong order.",
                "{killer} made a long, wet, conclusive point about {player}.",
                "{player} was unmade by {killer} and is now mostly a smell.",
                "{killer} took {player} apart with the patience of a butcher.",
                "{player} was reduced by {killer} to a cautionary tale and a stain.",
                "{killer} hit {player} so hard the armour kept the shape and the rest did not.",
                "{player} was emptied out by {killer} in about three seconds.",
                "{killer} broke {player} into pieces that no longer fit together.",
                "{player} went down under {killer} and did not come back up.",
                "{killer} turned {player} inside out and left the result for the ravens.",
                "{player} was ended by {killer} mid-sentence.",
                "{killer} put {player} through something that will require a mop.",
                "{player} was flattened, opened and finished by {killer}, in that order.",
                "{killer} made {player} a lesson in what not to approach.",
                "{player} was separated from several important parts by {killer}.",
                "{killer} closed the distance, and {player} closed permanently.",
                "{player} was struck down by {killer} and left to cool.",
                "{killer} spent four seconds on {player}. It was enough.",
                "{player} became something {killer} had to wipe off.",
                "{killer} hit {player} once. That was the whole fight.",
                "{player} was dismantled by {killer} with no particular urgency.",
                "{killer} ground {player} into the moss.",
                "{player} was carved up by {killer} and arranged badly.",
                "{killer} left {player} in a shape the healers would refuse.",
                "{player} met {killer} and lost every argument at once.",
                "{killer} turned {player} into an open question.",
                "{player} was punched through by {killer}, and kept going briefly.",
                "{killer} ended {player} with the sound of something wet giving way."
            } },
            { HitData.HitType.PlayerHit, new string[]
            {
                "{killer} murdered {player}. In cold blood. On purpose.",
                "{player} was cut down by {killer}, who will have to explain that later.",
                "{killer} put {player} in the ground and kept the axe.",
                "{player} learned that {killer} was never really a friend.",
                "{killer} split {player} open and called it a misunderstanding.",
                "{player} was betrayed, perforated, and left steaming by {killer}.",
                "{killer} ended {player} with the confidence of someone who planned it.",
                "{player} died of {killer}, at close range.",
                "{killer} killed {player}. The longhouse will hear about this.",
                "{player} was put down by {killer}. A friend, allegedly.",
                "{killer} buried an axe in {player} and called it a discussion.",
                "{player} died to {killer}. The word for that is murder.",
                "{killer} took {player} apart, and took the loot too.",
                "{player} trusted {killer}. That was the mistake.",
                "{killer} opened {player} up and looked genuinely pleased about it.",
                "{player} was killed by {killer}. Not a monster. A friend."
            } },
            { HitData.HitType.Fall, new string[]
            {
                "{player} fell a very long way and arrived all at once.",
                "{player} discovered the ground travelling upward at speed.",
                "{player} hit the earth hard enough to become part of it.",
                "{player} was flattened into a thin, regrettable layer.",
                "{player} came down wrong and then kept being wrong.",
                "Gravity took an interest in {player} and won decisively.",
                "{player} landed in several places at once.",
                "{player} broke every bone worth naming, then a few extra.",
                "{player} stepped off something high and learned about it.",
                "{player} arrived at the bottom in worse condition than expected.",
                "{player} tested the drop personally. The results were conclusive.",
                "{player} fell, and the landing did all the work.",
                "{player} went down the fast way and stopped hard.",
                "{player} misjudged one step and paid for all of them.",
                "{player} discovered that the ground does not negotiate.",
                "{player} fell far enough to have time to think about it.",
                "{player} hit the rocks and became a geological feature.",
                "{player} took the shortest way down and the longest way back."
            } },
            { HitData.HitType.Drowning, new string[]
            {
                "{player} filled up with cold water and stopped arguing.",
                "{player} breathed the sea and the sea accepted.",
                "{player} sank quietly, which was the loudest part.",
                "The water went into {player} and never came out.",
                "{player} drowned, slowly, with plenty of time to think about it.",
                "{player} is now part of the lake.",
                "{player} swam out too far and stopped swimming back.",
                "{player} went down with the armour still on.",
                "{player} traded air for water at an unfavourable rate.",
                "{player} tried to out-swim a bad decision and lost.",
                "{player} disappeared under the surface without much noise.",
                "{player} learned that stamina runs out before the sea does."
            } },
            { HitData.HitType.Burning, new string[]
            {
                "{player} cooked inside their own armour.",
                "{player} burned down to the interesting parts.",
                "{player} went up like dry kindling and stayed up.",
                "{player} was rendered, in the culinary sense.",
                "Fire ate {player} from the skin inward.",
                "{player} is now a smell and a warning.",
                "{player} caught fire and stayed caught.",
                "{player} burned until there was nothing left worth naming.",
                "{player} became a torch, briefly and brightly.",
                "{player} was cooked through, and then some.",
                "{player} stood too close to something hot and hungry.",
                "{player} went out in flames, and then just went out."
            } },
            { HitData.HitType.Freezing, new string[]
            {
                "{player} froze solid with their eyes still open.",
                "The cold got into {player} and turned everything to glass.",
                "{player} stiffened, cracked, and stopped.",
                "{player} was preserved at the exact moment of realising.",
                "Frost hollowed {player} out and left the shell standing.",
                "{player} went blue, then quiet.",
                "{player} stopped shivering, which was the bad sign.",
                "{player} was taken by the cold, quietly and completely.",
                "{player} froze to the mountain and stayed there.",
                "{player} forgot a cape, and the mountain remembered.",
                "{player} got cold, then colder, then permanent.",
                "The frost put {player} away for good."
            } },
            { HitData.HitType.Poisoned, new string[]
            {
                "{player} rotted from the middle outward.",
                "{player} was liquefied by something that got in through a scratch.",
                "Poison walked through {player} and closed the door behind it.",
                "{player} turned an unhelpful colour and then a worse one.",
                "{player} died sweating, twitching, and deeply regretting the swamp.",
                "Something venomous had a slow and thorough opinion about {player}.",
                "{player} died green and unhappy.",
                "{player} was hollowed out by something with a taste for it.",
                "{player} went stiff, and then went still.",
                "{player} was poisoned thoroughly, by something small.",
                "{player} spent the last few minutes regretting the swamp.",
                "Venom finished what a bad idea started for {player}."
            } },
            { HitData.HitType.Smoke, new string[]
            {
                "{player} suffocated in their own hearth smoke.",
                "{player} was kippered inside their own house.",
                "{player} choked to death somewhere that should have been safe.",
                "The smoke found {player} and would not leave.",
                "{player} built a fire indoors and paid the standard price.",
                "{player} was smoked out of a house {player} built.",
                "{player} choked on hearth smoke like an amateur.",
                "{player} died of poor ventilation. A truly Viking end."
            } },
            { HitData.HitType.Water, new string[]
            {
                "{player} was swallowed by the water without fuss.",
                "The sea took {player} and did not negotiate.",
                "{player} went under and the surface closed over neatly.",
                "{player} is somewhere down there, still.",
                "{player} went into the water, and the water kept the difference.",
                "{player} was taken quietly, without a splash worth mentioning.",
                "{player} sank out of the story.",
                "The water closed over {player} and moved on."
            } },
            { HitData.HitType.EdgeOfWorld, new string[]
            {
                "{player} sailed off the edge of everything.",
                "{player} found where the world stops, and kept going.",
                "{player} was deleted by geography.",
                "{player} fell out of the map and out of the story.",
                "{player} kept sailing until there was nothing left to sail on.",
                "{player} tested the edge of the world. The world won.",
                "{player} went past the last wave and did not come back.",
                "{player} fell off the end of everything."
            } },
            { HitData.HitType.Impact, new string[]
            {
                "{player} was struck hard enough to change shape permanently.",
                "Something enormous met {player} and {player} lost.",
                "{player} was compressed into a smaller, wetter version.",
                "{player} took the full force and distributed it poorly.",
                "{player} was hit so hard the sound arrived afterwards.",
                "{player} was hit by something with mass and no opinion.",
                "{player} stopped suddenly against something that did not.",
                "{player} was compacted.",
                "{player} took an impact that redistributed the important parts.",
                "Something big met {player}. Only one of them walked away."
            } },
            { HitData.HitType.Cart, new string[]
            {
                "{player} was run down by their own cart.",
                "{player} was crushed by a wagon they packed themselves.",
                "{player} lost an argument with a heavy wooden box on wheels.",
                "The cart went over {player} twice, to be certain.",
                "{player} was killed by cargo.",
                "{player} was flattened by a cart, which is a choice.",
                "{player} lost a wrestling match with a very large wheelbarrow.",
                "{player} died hauling, which is at least honest work."
            } },
            { HitData.HitType.Tree, new string[]
            {
                "{player} was crushed by the very tree they were chopping.",
                "A tree fell on {player} with what felt like intent.",
                "{player} was driven into the forest floor by several tons of pine.",
                "{player} chopped, looked up, and ran out of time.",
                "The forest took {player} back in one motion.",
                "{player} was pressed flat beneath honest timber.",
                "{player} chopped once too often.",
                "{player} was buried by the forest, using a single tree.",
                "{player} was struck down by lumber in transit.",
                "{player} learned which way a tree falls. Once.",
                "{player} was pressed into the ground by a birch with a grudge.",
                "{player} died beneath honest work."
            } },
            { HitData.HitType.Self, new string[]
            {
                "{player} did this to themselves. Entirely.",
                "{player} was killed by {player}, which raises questions.",
                "{player} achieved self-destruction with real commitment.",
                "{player} took themselves apart and could not finish reassembly.",
                "{player} needed no help at all, in the end.",
                "{player} was killed by {player}. No help required.",
                "{player} managed it alone, which is both impressive and sad.",
                "{player} did something unwise and then finished the job.",
                "{player} required no assistance whatsoever.",
                "{player} is survived by the decision that caused this."
            } },
            { HitData.HitType.Structural, new string[]
            {
                "{player} was flattened by their own architecture.",
                "The building fell on {player}, which the building had been threatening for a while.",
                "{player} died of poor structural planning.",
                "{player} was buried under a roof they personally installed.",
                "{player} learned about load-bearing walls the expensive way.",
                "{player} was crushed by a build that failed inspection.",
                "{player} died under a roof {player} was proud of.",
                "{player} learned about structural integrity from underneath.",
                "{player} was flattened by an unsupported ambition.",
                "The house came down. {player} did not get out."
            } },
            { HitData.HitType.Turret, new string[]
            {
                "{player} was shot dead by their own defences.",
                "The turret did not recognise {player} and did not ask.",
                "{player} was punched through by friendly fire, mechanically applied.",
                "{player} was perforated by something they built to protect them.",
                "{player} walked into a firing line of {player}'s own making.",
                "{player} was shot by a machine that was only following orders.",
                "{player} died to friendly fire, mechanically administered.",
                "{player} built it, loaded it, and then stood in front of it."
            } },
            { HitData.HitType.Boat, new string[]
            {
                "{player} was crushed between hull and hard place.",
                "{player} was ground into the seabed by their own longship.",
                "The boat came down on {player} with the full weight of the voyage.",
                "{player} was mangled by several tons of buoyant timber.",
                "{player} was crushed by a boat. On land. Somehow.",
                "{player} died beneath a vessel {player} was quite fond of.",
                "{player} lost an argument with several tons of karve.",
                "{player} was pinned by a hull that had other plans."
            } },
            { HitData.HitType.Stalagtite, new string[]
            {
                "{player} was skewered from above by the ceiling.",
                "A spike of ancient stone went through {player} lengthwise.",
                "{player} was pinned to the cave floor like a specimen.",
                "The cave dropped a stone spear on {player} and said nothing.",
                "{player} was skewered by geology.",
                "{player} died to a rock with excellent aim.",
                "{player} was pinned in place by the cave itself.",
                "{player} looked up too late."
            } },
            { HitData.HitType.Catapult, new string[]
            {
                "{player} was launched, and landed as several separate deliveries.",
                "{player} caught a boulder with their entire body.",
                "{player} was reduced to pulp by long-range artillery.",
                "Something heavy arrived from far away, and {player} was under it.",
                "{player} received a boulder, airmail.",
                "{player} was demolished at range.",
                "{player} was hit by artillery and scattered accordingly.",
                "{player} was on the receiving end of very good aim."
            } },
            { HitData.HitType.CinderFire, new string[]
            {
                "{player} was cooked alive in falling ash.",
                "The burning sky came down on {player}.",
                "{player} was seared through by cinders and stopped moving.",
                "{player} caught fire from above and could not put it out.",
                "{player} burned under a sky that was also burning.",
                "{player} was set alight from above.",
                "{player} died in falling fire.",
                "The ash took {player} while it was still hot."
            } },
            { HitData.HitType.AshlandsOcean, new string[]
            {
                "{player} boiled away in the burning sea.",
                "{player} went into water that was not water, and did not come back.",
                "The scalding tide dissolved {player} entirely.",
                "{player} was rendered down by the Ashlands ocean.",
                "{player} swam in the wrong sea.",
                "{player} was boiled by water with opinions.",
                "{player} went in, and came out as steam.",
                "{player} was dissolved by the burning tide."
            } },
            { HitData.HitType.Lava, new string[]
            {
                "{player} sank into molten rock, briefly and brightly.",
                "{player} went into the lava and became a light.",
                "{player} was consumed by liquid stone in under a second.",
                "The ground opened, glowed, and finished {player}.",
                "{player} stepped into the glow and became part of it.",
                "{player} was swallowed by molten stone.",
                "{player} burned all the way through in one moment.",
                "{player} is now geology."
            } },
            { HitData.HitType.Incinerator, new string[]
            {
                "{player} was fed into the machine and processed.",
                "{player} went in whole and did not come out that way.",
                "The incinerator did not distinguish {player} from refuse.",
                "{player} was industrially reduced to nothing.",
                "{player} was processed as waste.",
                "{player} climbed in. That was the last decision.",
                "{player} was turned to ash on an industrial schedule.",
                "The machine did not ask {player} any questions."
            } },
            { HitData.HitType.Drawbridge, new string[]
            {
                "{player} was crushed by their own drawbridge.",
                "{player} was folded into the gate they built.",
                "The bridge came down, and {player} was in the way.",
                "{player} was pressed flat by several tons of hinged wood.",
                "{player} was folded shut.",
                "{player} died to their own gate, which is embarrassing.",
                "{player} was caught by a bridge with bad timing.",
                "{player} was flattened by a door the size of a wall."
            } }
        };

        /// <summary>
        /// Built-in killer lines, four per creature across twelve entries. Keys are matched as
        /// substrings of the lower-cased prefab key, so a key must itself be all lower case to ever
        /// match, because string.Contains compares ordinally and case-sensitively: a prefab key
        /// "Greydwarf_Elite" becomes "greydwarf_elite" and matches "greydwarf". These lines are
        /// added to the EnemyHit pool, never substituted for it. Some of them carry no {killer} and
        /// name the creature in their own words instead.
        /// </summary>
        private static readonly Dictionary<string, string[]> DefaultSignature = new Dictionary<string, string[]>
        {
            { "deathsquito", new string[]
            {
                "A Deathsquito killed {player}. Two grams of pure malice.",
                "{player} was assassinated by an insect with a name like a warning.",
                "{killer} arrived at speed and left {player} face down in the Plains.",
                "{player} heard the buzzing. It was already too late."
            } },
            { "troll", new string[]
            {
                "{killer} clubbed {player} into the treeline.",
                "{player} was swatted by {killer} like a bad thought.",
                "{killer} hit {player} once, and the trees kept the echo.",
                "{player} was introduced to the ground by {killer}. Repeatedly."
            } },
            { "greydwarf", new string[]
            {
                "{player} was pulled down by {killer} and friends.",
                "{killer} threw a rock. {player} stopped a rock.",
                "{player} was mobbed to death by the forest's least impressive residents.",
                "{killer} finished {player} with a stick and enthusiasm."
            } },
            { "serpent", new string[]
            {
                "{killer} took {player} off the deck and into the deep.",
                "{player} met {killer} at sea and lost the boat and the argument.",
                "{killer} ended {player}'s sailing career in one bite.",
                "{player} was dragged under by {killer}, karve and all."
            } },
            { "wolf", new string[]
            {
                "{killer} ran {player} down in the snow.",
                "{player} was eaten on a mountainside by {killer}.",
                "{killer} and the pack left very little of {player}.",
                "{player} was brought down by teeth and altitude."
            } },
            { "goblin", new string[]
            {
                "{killer} beat {player} to death with something spiky and homemade.",
                "{player} was overrun by {killer} and a great deal of shouting.",
                "{killer} put a torch through {player} and celebrated.",
                "{player} was taken apart by {killer} in the tall grass."
            } },
            { "seeker", new string[]
            {
                "{killer} pinned {player} in the mist and did the rest quietly.",
                "{player} never saw {killer} coming. Nobody does.",
                "{killer} clicked once, and {player} stopped existing.",
                "{player} was taken by {killer} in the fog, thoroughly."
            } },
            { "gjall", new string[]
            {
                "{killer} bombed {player} from above.",
                "{player} was cooked in the mist by {killer}.",
                "{killer} dropped something horrible on {player}.",
                "{player} looked up at {killer}, and that was the last look."
            } },
            { "neck", new string[]
            {
                "{player} was killed by {killer}. A Neck. Let that sit.",
                "{killer} finished {player}, which should not be possible.",
                "{player} died to the least threatening thing in the Tenth World.",
                "{killer} will be telling this story for generations."
            } },
            { "boar", new string[]
            {
                "{player} was gored by {killer}. Breakfast won.",
                "{killer} killed {player}. In fairness, it was provoked.",
                "{player} lost to livestock.",
                "{killer} put {player} down in the meadows, humiliatingly."
            } },
            { "skeleton", new string[]
            {
                "{killer} put rusted iron through {player}.",
                "{player} was killed by something that was already dead.",
                "{killer} rattled up out of the dark and finished {player}.",
                "{player} lost to a pile of bones with ambition."
            } },
            { "leech", new string[]
            {
                "{killer} drained {player} in the swamp water.",
                "{player} was emptied by {killer}, quietly, from below.",
                "{killer} attached to {player}, and that was that.",
                "{player} died to a worm with a drinking problem."
            } }
        };

        /// <summary>
        /// Active fallback list, used by Pick and AllLines; it starts as the built-in array and
        /// changes only through Use.
        /// </summary>
        private static string[] _fallback = DefaultFallback;
        /// <summary>
        /// Active cause catalog; its entry count is what CategoryCount reports.
        /// </summary>
        private static Dictionary<HitData.HitType, string[]> _catalog = DefaultCatalog;
        /// <summary>
        /// Active killer table; only SignatureFor and AllLines read it.
        /// </summary>
        private static Dictionary<string, string[]> _signature = DefaultSignature;

        /// <summary>
        /// Returns the built-in array itself, not a copy. Writing into it changes the lines every
        /// later Use(null, …) call restores, so a caller editing a default set needs its own copy
        /// first.
        /// </summary>
        public static string[] DefaultsFallback() => DefaultFallback;

        /// <summary>
        /// Same instance as the catalog Use restores on null; adding or removing entries through
        /// this reference changes the defaults too.
        /// </summary>
        public static Dictionary<HitData.HitType, string[]> DefaultsByCause() => DefaultCatalog;

        /// <summary>
        /// Same instance as the killer table Use restores on null; edits made through it change the
        /// defaults as well.
        /// </summary>
        public static Dictionary<string, string[]> DefaultsByKiller() => DefaultSignature;

        /// <summary>
        /// Installs up to three tables in one call. Each argument is stored by reference, so later
        /// changes the caller makes to its array or dictionary show up in Pick. The three slots are
        /// independent, and a null argument restores that slot's built-in table rather than keeping
        /// an earlier custom one, so Use(custom, null, null) drops any custom catalog and killer
        /// table installed before. Empty arguments are kept as given: an empty catalog sends every
        /// hit to the fallback list, and an empty killer table turns killer lines off.
        /// </summary>
        public static void Use(string[] fallback,
                               Dictionary<HitData.HitType, string[]> byCause,
                               Dictionary<string, string[]> byKiller)
        {
            // The null-coalescing operator makes null mean "built-in", so none of the three fields
            // is ever left null by this method.
            _fallback  = fallback  ?? DefaultFallback;
            _catalog   = byCause   ?? DefaultCatalog;
            _signature = byKiller  ?? DefaultSignature;
            // Called only after all three tables are assigned. The keys Pick hands to Phrases
            // depend on the hit type and the matched killer key alone, never on the lines, so a
            // replaced table reuses the same keys it had before the swap.
            Phrases.Reset();
        }

        /// <summary>
        /// Restores all three built-in tables at once by sending null for each, which also goes
        /// through Phrases.Reset.
        /// </summary>
        public static void UseDefaults()
        {
            // Equivalent to passing each DefaultsX() result, since null and the default instances
            // resolve to the same fields.
            Use(null, null, null);
        }

        /// <summary>
        /// Picks a line for how the player died, with the player's and the killer's names filled in.
        /// </summary>
        /// <param name="killerKey">The killer's raw prefab key, if known; its lower-case form is matched
        /// against the signature table so killer-specific lines can join the pool.</param>
        public static string Pick(HitData.HitType hitType, string player, string killer, string killerKey = null)
        {
            // The pool starts as the catalog entry for this hit type and may be replaced by the
            // fallback list or widened by killer lines before a line is chosen.
            string[] pool;
            // A hit type absent from the catalog, or mapped to an empty array, uses the fallback
            // list, so a new hit type needs no catalog entry to produce a message.
            if (!_catalog.TryGetValue(hitType, out pool) || pool.Length == 0)
                pool = _fallback;

            // The key names the pool for Phrases.Pick: "hit:" followed by the enum's integer
            // value, so each hit type gets its own key. A fallback pool still carries the hit-type
            // key, so two unlisted hit types get different keys over the same fallback lines.
            string key = "hit:" + ((int)hitType).ToString();

            // One signature per hit: the table is scanned until a key turns up.
            string[] lines = pool;
            // SignatureFor returns a pair with a null key and null lines unless this is an enemy
            // hit whose killer key matches an entry; a null Value is how the no-match case is told
            // apart.
            var signature = SignatureFor(hitType, killerKey);
            // Without a match, lines stays the catalog or fallback array itself and the key stays
            // the plain hit-type key.
            if (signature.Value != null)
            {
                // Builds a new array with capacity for both parts, so neither table is changed by
                // the merge.
                var merged = new List<string>(pool.Length + signature.Value.Length);
                // Cause lines come first and killer lines after them. With the built-in tables, an
                // EnemyHit by a troll gives 40 + 4 = 44 lines, of which the last 4 are
                // troll-specific.
                merged.AddRange(pool);
                merged.AddRange(signature.Value);
                lines = merged.ToArray();
                // Gives the merged pool its own key, such as "hit:" plus the EnemyHit value plus
                // ":troll", kept apart from the plain EnemyHit key, since the two arrays differ in
                // length and content.
                key = key + ":" + signature.Key;
            }

            // Placeholders are filled after the pick, so the lines stay shared templates. Replace
            // substitutes every {player}, which the Self and Structural lines that name the player
            // twice depend on; a null player name makes Replace remove the placeholder altogether.
            string message = Phrases.Pick(key, lines).Replace("{player}", player);
            // {killer} is handled after {player}, and only when the chosen line has it, so a
            // missing killer shows up only in lines that actually need one.
            if (message.Contains("{killer}"))
            {
                // A null or empty killer name becomes "something unseen": "{player} was ended by
                // {killer} mid-sentence." for an unresolved enemy reads "… was ended by something
                // unseen mid-sentence."
                string who = string.IsNullOrEmpty(killer) ? "something unseen" : killer;
                message = message.Replace("{killer}", who);
            }
            // The result always has {player} filled in, and {killer} too whenever the chosen line
            // contained it.
            return message;
        }

        /// <summary>
        /// Finds the killer entry for an enemy hit, returning the table entry itself so Pick gets
        /// both the key for the phrase key and the lines to merge. PlayerHit and every other cause
        /// get no killer lines, even when a killer key is supplied.
        /// </summary>
        private static KeyValuePair<string, string[]> SignatureFor(HitData.HitType hitType, string killerKey)
        {
            // Only enemy hits are matched against the signature table.
            if (hitType != HitData.HitType.EnemyHit || string.IsNullOrEmpty(killerKey))
                return new KeyValuePair<string, string[]>(null, null);

            // Invariant lower-casing keeps matching the same on every server culture, so "Troll"
            // lowers to "troll" regardless of locale settings.
            string lower = killerKey.ToLowerInvariant();
            // The scan stops at the first match in the dictionary's enumeration order, so a killer
            // key containing two table keys only ever gets one entry's lines.
            foreach (var entry in _signature)
            {
                // Substring match, not equality: "Wolf_cub" lowers to "wolf_cub" and matches
                // "wolf". An empty key in a custom table would match every killer key, since any
                // string contains the empty string.
                if (lower.Contains(entry.Key))
                    return entry;
            }
            // No match falls back to the same empty pair as the early exit, which Pick reads as
            // "no killer lines".
            return new KeyValuePair<string, string[]>(null, null);
        }

        /// <summary>Every line the pool can produce, for the smoke tests.</summary>
        public static List<string> AllLines()
        {
            // Starts from a copy of the active fallback list, so the caller can change the
            // returned list without touching any table.
            var all = new List<string>(_fallback);
            // Appends each catalog entry's lines in enumeration order. Duplicates are kept, and
            // with the built-in tables this adds every line of the 24 causes.
            foreach (var pool in _catalog.Values)
                all.AddRange(pool);
            // Killer lines are listed once each, not as part of a merged EnemyHit pool; the
            // built-in table contributes 12 × 4 = 48 lines.
            foreach (var pool in _signature.Values)
                all.AddRange(pool);
            // A new list on every call, built from whichever tables Use last installed.
            return all;
        }

        /// <summary>How many causes the pool distinguishes; exposed for the smoke tests.</summary>
        public static int CategoryCount { get { return _catalog.Count; } }
    }
}
