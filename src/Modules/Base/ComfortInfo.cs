/*
 * Recomputes which nearby pieces count toward comfort so the hover line and the panel can explain
 * the result. Get caches one Result for half a second, and Calculate builds it from
 * ComfortRange.GetNearby. It sorts the pieces with the game's own comparer and keeps the first
 * piece per group or per name. TryGetTop scans the object database's build tables for the highest
 * nominal comfort in each group. HoverLine compares a single piece against the cached Result to
 * explain why it does or does not count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Base
{
    internal static class ComfortInfo
    {
        private const string Counts = "#A8E07A";
        private const string NotAdded = "#FF6B6B";
        private const string Blocked = "#FFB347";

        /// <summary>
        /// Panel rows follow this order; group None is left out and shown as a separate Other row.
        /// </summary>
        internal static readonly Piece.ComfortGroup[] Groups =
        {
            Piece.ComfortGroup.Fire,
            Piece.ComfortGroup.Campfire, Piece.ComfortGroup.Hearth, Piece.ComfortGroup.Bed, Piece.ComfortGroup.Bonfire,
            Piece.ComfortGroup.Carpet, Piece.ComfortGroup.Chair, Piece.ComfortGroup.Banner, Piece.ComfortGroup.Stone,
            Piece.ComfortGroup.Torch, Piece.ComfortGroup.Brazier, Piece.ComfortGroup.HotTub,
        };

        // Display names for the groups whose enum name reads badly.
        internal static string GroupName(Piece.ComfortGroup group)
        {
            switch (group)
            {
                case Piece.ComfortGroup.Carpet: return "Rug";
                case Piece.ComfortGroup.Torch: return "Stand";
                case Piece.ComfortGroup.None: return "Other";
                default: return group.ToString();
            }
        }

        // What counts toward the player's comfort, as vanilla's SE_Rested.CalculateComfortLevel counts it.
        internal sealed class Result
        {
            /// <summary>
            /// Set from Player.InShelter; without shelter no furniture is gathered at all.
            /// </summary>
            public bool Shelter;
            /// <summary>
            /// Base comfort of 1, or 2 under a roof, plus the current comfort of every counted
            /// piece.
            /// </summary>
            public int Total;
            /// <summary>
            /// HoverLine checks membership here to tell whether a hovered piece counts.
            /// </summary>
            public readonly HashSet<Piece> Counted = new HashSet<Piece>();
            /// <summary>
            /// One piece per group: the one that survived the duplicate check.
            /// </summary>
            public readonly Dictionary<Piece.ComfortGroup, Piece> Best = new Dictionary<Piece.ComfortGroup, Piece>();
            /// <summary>
            /// Counted pieces of group None, which have no group to compete in.
            /// </summary>
            public readonly List<Piece> Other = new List<Piece>();
        }

        private static Result _last;
        /// <summary>
        /// Time at which the cache expires; unscaled time keeps it running when the time scale
        /// changes. The cache is not keyed by player.
        /// </summary>
        private static float _next;

        // Cached for half a second; the panel and the hover line both ask.
        internal static Result Get(Player player)
        {
            var now = Time.unscaledTime;
            if (_last == null || now >= _next)
            {
                _last = Calculate(player);
                _next = now + 0.5f;
            }

            return _last;
        }

        private static Result Calculate(Player player)
        {
            var result = new Result { Shelter = player.InShelter() };
            // Without shelter the result is base 1 with empty collections.
            result.Total = result.Shelter ? 2 : 1;
            if (!result.Shelter) { return result; }

            // GetNearby hands back its shared static buffer, so it is copied before sorting;
            // otherwise the next caller would clear it mid-loop.
            var pieces = new List<Piece>(ComfortRange.GetNearby(player.transform.position));
            // The duplicate check below only compares neighbors, so it relies on this sort placing
            // pieces of one group, or of one name, next to each other.
            pieces.Sort(SE_Rested.PieceComfortSort);
            for (var i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];

                // After sorting, only the first piece of each group (or of each name) counts.
                if (i > 0)
                {
                    var previous = pieces[i - 1];
                    // Two adjacent Chair pieces: the second is skipped. Group None pieces are
                    // skipped only when their name matches the previous piece.
                    if ((piece.m_comfortGroup != Piece.ComfortGroup.None && piece.m_comfortGroup == previous.m_comfortGroup)
                        || piece.m_name == previous.m_name)
                    {
                        continue;
                    }
                }

                result.Counted.Add(piece);
                // GetComfort is the current value, which can be lower than the nominal m_comfort,
                // for example for an unlit fire.
                result.Total += piece.GetComfort();

                if (piece.m_comfortGroup == Piece.ComfortGroup.None)
                {
                    result.Other.Add(piece);
                }
                else
                {
                    // Skipped duplicates never reach here, so each group is assigned once.
                    result.Best[piece.m_comfortGroup] = piece;
                }
            }

            return result;
        }

        private static System.Collections.Generic.Dictionary<Piece.ComfortGroup, int> _top;
        private static ObjectDB _topFor;

        // The strongest buildable piece of the group, so the panel can show what the group can give.
        // Rebuilt when the object database changes; only prefabs count, not placed pieces.
        internal static bool TryGetTop(Piece.ComfortGroup group, out int most)
        {
            // When ObjectDB.instance is null, BuildTop leaves an empty table with _topFor null,
            // which matches until an instance exists; then the table is rebuilt.
            if (_top == null || _topFor != ObjectDB.instance)
            {
                BuildTop();
            }

            return _top.TryGetValue(group, out most);
        }

        private static void BuildTop()
        {
            _top = new System.Collections.Generic.Dictionary<Piece.ComfortGroup, int>();
            _topFor = ObjectDB.instance;
            if (_topFor == null) { return; }

            // Several items can share one build table, so count every prefab once.
            var prefabs = new HashSet<GameObject>();
            foreach (var item in _topFor.m_items)
            {
                // Items without an ItemDrop, item data or build table are skipped.
                var table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table == null) { continue; }
                foreach (var go in table.m_pieces)
                {
                    if (go == null || !prefabs.Add(go)) { continue; }
                    var piece = go.GetComponent<Piece>();
                    // Zero comfort and group None are excluded, so no Other entry ever exists.
                    if (piece == null || piece.m_comfort <= 0 || piece.m_comfortGroup == Piece.ComfortGroup.None) { continue; }
                    // Keeps the maximum: pieces of one group with comfort 1 and then 3 leave 3.
                    if (!_top.TryGetValue(piece.m_comfortGroup, out var known) || piece.m_comfort > known)
                    {
                        _top[piece.m_comfortGroup] = piece.m_comfort;
                    }
                }
            }
        }

        // The piece's localized name.
        internal static string Name(Piece piece)
        {
            return Localization.instance.Localize(piece.m_name);
        }

        private static string Plus(int comfort)
        {
            // The plus sign is added here, so callers pass the bare number.
            return $"<color={Counts}>+{comfort}</color>";
        }

        // Line under the name while hammering a comfort piece.
        internal static string HoverLine(Player player, Piece piece)
        {
            var result = Get(player);
            // The header shows the nominal m_comfort, even when the piece currently gives less.
            var line = "Comfort " + Plus(piece.m_comfort) + " (" + GroupName(piece.m_comfortGroup) + ")";
            var distance = Vector3.Distance(player.transform.position, piece.transform.position);

            string note;
            // The first three cases keep this orange color; only counted pieces turn green and
            // pieces that don't add turn red.
            var colorName = Blocked;
            Piece replacement = null;
            // Distance is measured from the player's position, as Calculate does; at 21 m with a
            // 20 m radius the note reads "out of range (21 m, range 20 m)".
            if (distance >= ComfortRange.Radius)
            {
                note = $"out of range ({distance:0} m, range {ComfortRange.Radius:0} m)";
            }
            else if (!result.Shelter)
            {
                note = "doesn't count: you're not under a roof";
            }
            else if (piece.GetComfort() <= 0)
            {
                // A fire that isn't burning or a hot tub that isn't warm gives nothing.
                note = "gives nothing right now (a fire must burn, a hot tub must be warm)";
            }
            else if (result.Counted.Contains(piece))
            {
                note = "counts";
                colorName = Counts;
            }
            else
            {
                colorName = NotAdded;
                if (piece.m_comfortGroup != Piece.ComfortGroup.None)
                {
                    // The counted piece of the same group, if any, is offered as the reason.
                    result.Best.TryGetValue(piece.m_comfortGroup, out replacement);
                }

                // When the counted piece has the same name, or there is none (for example group
                // None), the note says a piece of that kind is already counted.
                note = replacement != null && replacement.m_name != piece.m_name
                    ? "doesn't add: " + Name(replacement) + " (" + Plus(replacement.GetComfort()) + ") counts instead"
                    : "doesn't add: you already have another " + Name(piece);
            }

            return line + ": <color=" + colorName + ">" + note + "</color>";
        }
    }
}
