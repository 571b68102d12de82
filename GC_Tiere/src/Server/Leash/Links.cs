/*
 * Keeps the list of leashed animals and, every tick, pulls each held one toward its anchor, which
 * is either the holder or a knot on a post, wearing the leash down while it is stretched. Interact
 * creates a Link and writes the holder, tier, leash id and lengths into the animal's ZDO. Restore
 * rebuilds links from that ZDO data after loading, and Release and Behaviour.Cleanup end them. The
 * leash item and the animal are matched through a generated id that is kept both in the item's
 * m_customData and in the ZDO, so that id has to be stripped whenever a link ends. Posts moves a
 * link between hand and knot, Control sets the length with the mouse wheel, and Rope draws the
 * line for every held link.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using GC.Shared;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>Ein angeleintes Tier: wer es hält, an welcher Leine, und wen es angreifen soll.</summary>
    internal sealed class Link
    {
        public Player Holder;
        /// <summary>
        /// The leash item. While the link is tied, Wear keeps reducing its durability and copies
        /// the result into the knot's ZDO.
        /// </summary>
        public ItemDrop.ItemData Item;
        public Character Tame;
        /// <summary>
        /// Chasing keeps this across ticks, so the animal can go on fighting a foe its AI has
        /// dropped, as long as the foe stays within ChaseDistance.
        /// </summary>
        public Character AttackTarget;

        // The leash's tier, the knot it is tied to (null while in a hand), and the stretched
        // seconds that have not yet cost durability.
        public Tier Tier;
        public Piece Knot;
        public float Stretched;

        /// <summary>
        /// Holds the last ZDO seen on the animal, so Release and Cleanup can still reach the world
        /// data after the animal object is destroyed.
        /// </summary>
        private ZDO zdo;

        /// <summary>The animal's world object; the last one it had once the animal is gone.</summary>
        public ZDO Zdo
        {
            // A live animal refreshes the cache on every read. A destroyed one compares equal to
            // null under Unity's rules, so the cached value is returned instead.
            get { return Tame != null && Tame.m_nview.GetZDO() != null ? zdo = Tame.m_nview.GetZDO() : zdo; }
            set { zdo = value; }
        }
    }

    internal static class Links
    {
        /// <summary>
        /// Every link this client drives. Tick, Rope, Illusions and Bonds all iterate it, and
        /// entries leave it through Release or Behaviour.Cleanup.
        /// </summary>
        internal static readonly List<Link> Active = new List<Link>();

        /// <summary>
        /// Holds the Time.time before which Restore skips its scan, so the scan over all characters
        /// runs at most once a second.
        /// </summary>
        private static float nextRestore;

        internal static void Tick()
        {
            // Restore runs first, so links it finds are pulled in the same tick.
            Restore();
            // Iterates a copy because Pull can call Release, which removes the link from Active.
            foreach (var link in Active.ToArray())
            {
                // Gone animals and holders are left to Behaviour.Cleanup.
                if (link.Tame != null && Held(link))
                {
                    Pull(link);
                }
            }
        }

        /// <summary>Die Leine wirkt nur in der Hand, in der Hotbar, an einem offenen Platz der Leiste oder am Knoten.</summary>
        internal static bool Held(Link link)
        {
            // A tied link counts as held with no player nearby, so the knot keeps pulling and
            // wearing the leash.
            if (link.Knot != null)
            {
                return true;
            }

            var player = link.Holder;
            // Otherwise the holder must have this exact item equipped, carry it in a hotbar slot
            // of their inventory, or have it active in LeashBar. A leash elsewhere in the
            // inventory is not held, so Tick skips Pull for it.
            return player != null && link.Item != null && (player.IsItemEquiped(link.Item) || (InHotbar(link.Item) && player.GetInventory().ContainsItem(link.Item)) || LeashBar.Active(player, link.Item));
        }

        private static void Pull(Link link)
        {
            var animal = link.Tame;
            // The anchor is the knot when tied and the holder otherwise; Held has already made
            // sure one of them exists.
            var anchor = link.Knot != null ? link.Knot.gameObject : link.Holder.gameObject;
            var offset = animal.transform.position - anchor.transform.position;
            var distance = offset.magnitude;
            // The stretched maximum comes from the value SetLengths wrote, falling back to the
            // tier's own MaxLength when none is stored.
            var max = link.Zdo.GetFloat(Plugin.MaxLengthHash, link.Tier.MaxLength);
            var ai = animal.GetBaseAI() as MonsterAI;
            // Fighting within reach: no pull and no wear.
            if (Chasing(link, ai))
            {
                return;
            }

            // Only a hand-held leash can slip through distance; a knot never does.
            if (link.Knot == null && distance > Plugin.SlipFrom(max))
            {
                Release(link, "gcl_slipped");
                link.Zdo.Set(Plugin.EscapedHash, true);
                return;
            }

            if (distance > Plugin.DragFrom(max))
            {
                // Moves the animal back along the same direction, so after this step it sits
                // exactly DragFrom(max) from the anchor.
                animal.transform.position = anchor.transform.position + offset.normalized * Plugin.DragFrom(max);
            }

            // Uses the distance measured before the drag above. No wear accrues while
            // Orders.Hurried reports the animal.
            if (distance > max && !Orders.Hurried(animal))
            {
                Wear(link);
            }

            // Slack up to FreeUntil; beyond it the animal follows until it is within the set length.
            if (ai != null && distance > Plugin.FreeUntil(max))
            {
                // Between the set length and FreeUntil the follow target is left as it was. An
                // animal that started following therefore keeps coming until it is within the set
                // length, instead of toggling every tick.
                ai.SetFollowTarget(anchor);
            }
            else if (ai != null && distance <= link.Zdo.GetFloat(Plugin.MinLengthHash))
            {
                ai.SetFollowTarget(null);
            }
        }

        /// <summary>
        /// Returns true while the animal has a living target within ChaseDistance of itself; the
        /// caller then skips both pulling and wear.
        /// </summary>
        private static bool Chasing(Link link, MonsterAI ai)
        {
            var foe = ai != null ? ai.GetTargetCreature() : null;
            if (foe != null)
            {
                // A foe picked by the AI replaces the stored one. A stored foe survives ticks in
                // which the AI has none.
                link.AttackTarget = foe;
            }

            var target = link.AttackTarget;
            if (target == null)
            {
                return false;
            }

            if (!target.IsDead() && Vector3.Distance(target.transform.position, link.Tame.transform.position) <= Plugin.ChaseDistance.Value)
            {
                // Clearing the follow target lets the AI move to the foe instead of walking back
                // toward the anchor.
                ai?.SetFollowTarget(null);
                return true;
            }

            // A dead or distant target ends the chase on both the link and the AI, so the animal
            // is pulled normally from here on.
            link.AttackTarget = null;
            ai?.SetTarget(null);
            return false;
        }

        private static void Wear(Link link)
        {
            // The time counts, not single samples.
            link.Stretched += Time.deltaTime;
            var item = link.Item;
            // Each full CheckInterval of stretched time costs one wear step. For example, with
            // CheckInterval 1, 0.4 s carried over plus 0.7 s this frame makes 1.1, so one step
            // runs and 0.1 s carries over. The loop also stops once durability reaches zero.
            while (link.Stretched >= Plugin.CheckInterval.Value && item.m_durability > 0f)
            {
                link.Stretched -= Plugin.CheckInterval.Value;
                // A tied leash uses KnotDamageFactor and a hand-held one uses WearFactor. The loss
                // is that factor times Ranks.Of for the animal's prefab, clamped at zero.
                var factor = link.Knot != null ? Plugin.KnotDamageFactor(link.Tier, item, item.m_quality) : Plugin.WearFactor(link.Tier, item, item.m_quality);
                item.m_durability = Mathf.Max(0f, item.m_durability - Ranks.Of(link.Tame.m_nview.GetPrefabName()) * factor);
                // Signals the inventory that holds the item so the durability change is
                // propagated. A tied link has no holder and skips this.
                if (link.Holder != null) LeashBar.InventoryWith(link.Holder, item)?.Changed();
            }

            if (link.Knot != null)
            {
                // The knot's ZDO keeps the durability, so Posts.ItemOf rebuilds the leash with its
                // worn value after untying or reloading.
                link.Knot.m_nview.GetZDO().Set(Plugin.DurabilityHash, item.m_durability);
            }

            if (item.m_durability <= 0f)
            {
                // A worn-out leash releases the animal whether it is held or tied.
                Release(link, "gcl_worn");
            }
        }

        /// <summary>E mit der Leine in der Hand am gezähmten Tier: anleinen oder lösen.</summary>
        internal static void Interact(Player player, Character animal, ItemDrop.ItemData item, Tier tier)
        {
            // When the animal is already leashed, the same holder using it again releases it;
            // other players only get a busy message.
            var link = ForAnimal(animal);
            if (link != null)
            {
                if (link.Holder == player)
                {
                    Release(link, "gcl_released");
                }
                else
                {
                    Tell("gcl_busy", animal);
                }

                return;
            }

            // One leash item drives one animal at a time.
            var other = ForItem(item);
            if (other != null)
            {
                Tell("gcl_in_use", other.Tame);
                return;
            }

            // A hotbar leash is refused when LeashBar.HotbarLink already reports a link for this
            // player and item.
            if (InHotbar(item) && player.GetInventory().ContainsItem(item) && LeashBar.HotbarLink(player, item) != null)
            {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gclb_hotbar_one"));
                return;
            }

            // The id is created once per item and then reused. It is what Restore matches between
            // the animal's ZDO and the inventory after loading.
            if (!item.m_customData.TryGetValue(Plugin.KeyItemId, out var id))
            {
                item.m_customData[Plugin.KeyItemId] = id = Guid.NewGuid().ToString("N");
                LeashBar.InventoryWith(player, item)?.Changed();
            }

            // Claiming ownership makes this client the one that writes the values below, and the
            // one whose Restore can re-add a tied link.
            animal.m_nview.ClaimOwnership();
            var zdo = animal.m_nview.GetZDO();
            zdo.Set(Plugin.HolderHash, player.GetPlayerID());
            zdo.Set(Plugin.TierHash, tier.Level);
            zdo.Set(Plugin.LeashIdHash, id);
            SetLengths(zdo, tier, item);
            zdo.Set(Plugin.BonusHash, Plugin.LeashBonus(tier, item.m_quality));
            // Tied and escaped flags are cleared, so values left from an earlier link do not make
            // Restore look for a knot.
            zdo.Set(Plugin.TiedHash, false);
            zdo.Set(Plugin.EscapedHash, false);
            Active.Add(new Link { Holder = player, Item = item, Tame = animal, Tier = tier, Zdo = zdo });
            Tell("gcl_leashed", animal);
        }

        // A shortened leash keeps the animal closer: the maximum shrinks with the set length.
        internal static void SetLengths(ZDO zdo, Tier tier, ItemDrop.ItemData item)
        {
            // MinLengthHash holds the chosen length, at which Pull stops following. MaxLengthHash
            // is the tier maximum scaled by LengthRatio; for example, a maximum of 10 with a ratio
            // of 0.6 stores 6.
            zdo.Set(Plugin.MinLengthHash, Plugin.SetLength(tier, item, item.m_quality));
            zdo.Set(Plugin.MaxLengthHash, Plugin.MaxLength(tier, item.m_quality) * Plugin.LengthRatio(tier, item, item.m_quality));
        }

        internal static void Release(Link link, string messageKey)
        {
            Active.Remove(link);
            // Stripping the id frees the item for a new link and stops Restore from matching it to
            // this animal again.
            link.Item?.m_customData.Remove(Plugin.KeyItemId);
            if (link.Holder != null && link.Item != null) LeashBar.InventoryWith(link.Holder, link.Item)?.Changed();
            // Skipped when the ZDO is no longer valid. Holder 0 and an empty id make Restore pass
            // over this animal.
            if (link.Zdo.IsValid())
            {
                link.Zdo.Set(Plugin.HolderHash, 0L);
                link.Zdo.Set(Plugin.LeashIdHash, "");
                link.Zdo.Set(Plugin.TiedHash, false);
            }

            if (link.Tame != null)
            {
                (link.Tame.GetBaseAI() as MonsterAI)?.SetFollowTarget(null);
                Rope.Remove(link.Tame);
                Tell(messageKey, link.Tame);
            }
        }

        internal static void Tell(string key, Character animal)
        {
            // Messages appear only on a client with a local player, formatted with the animal's
            // hover name.
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, GcLoc.Get(key, animal.GetHoverName()));
            }
        }

        /// <summary>Mit Portalen und Dungeon-Eingängen kommen die Tiere an der Hand mit.</summary>
        internal static void Travel(Player player, Vector3 position, Quaternion rotation)
        {
            foreach (var link in Active)
            {
                // Only animals this player actually holds are moved; tied ones and leashes
                // elsewhere in the inventory stay behind.
                if (link.Holder == player && link.Tame != null && Held(link))
                {
                    // rotation * Vector3.back points behind the arrival facing, so each animal
                    // lands 1.5 units behind the player.
                    link.Tame.transform.position = position + rotation * Vector3.back * 1.5f;
                }
            }
        }

        // Leashed animals found again after loading: in the local player's hand or at their knot.
        private static void Restore()
        {
            if (Time.time < nextRestore)
            {
                return;
            }

            nextRestore = Time.time + 1f;
            foreach (var animal in Character.GetAllCharacters())
            {
                var zdo = animal.m_nview != null ? animal.m_nview.GetZDO() : null;
                // Candidates need a non-empty leash id and a known tier. Animals already in Active
                // are skipped, so no duplicate links are made.
                var id = zdo?.GetString(Plugin.LeashIdHash) ?? "";
                var tier = id.Length > 0 ? Plugin.TierAt(zdo.GetInt(Plugin.KeyTier)) : null;
                if (tier == null || ForAnimal(animal) != null)
                {
                    continue;
                }

                if (zdo.GetBool(Plugin.TiedHash))
                {
                    // A tied animal is matched to a nearby knot piece carrying the same id. The
                    // link is added only on the client that owns the animal.
                    var knot = Piece.GetAllPiecesInRadius(animal.transform.position, Plugin.KnotCheckRadius).Find(p => p.m_name == Posts.KnotName && p.m_nview.GetZDO().GetString(Plugin.LeashIdHash) == id);
                    if (knot != null && animal.m_nview.IsOwner())
                    {
                        // The link's item is a fresh copy rebuilt from the knot's ZDO.
                        Active.Add(new Link { Knot = knot, Item = Posts.ItemOf(knot.m_nview.GetZDO()), Tame = animal, Tier = tier, Zdo = zdo });
                    }

                    // A tied animal whose knot is not found yet is tried again on the next scan.
                    continue;
                }

                var holder = Plugin.FindPlayer(zdo.GetLong(Plugin.KeyHolder));
                // Hand-held links are restored only on the holder's own client.
                if (holder == null || holder != Player.m_localPlayer)
                {
                    continue;
                }

                // The item is looked up by id, first in the inventory and then through
                // LeashBar.Find. If neither finds it, the animal stays unlinked until a later scan
                // does.
                var item = holder.GetInventory().GetAllItems().Find(i => i.m_customData.TryGetValue(Plugin.KeyItemId, out var found) && found == id) ?? LeashBar.Find(holder, id);
                if (item != null)
                {
                    Active.Add(new Link { Holder = holder, Item = item, Tame = animal, Tier = tier, Zdo = zdo });
                }
            }
        }

        // Row 0, columns 0 to 7, is the hotbar.
        internal static bool InHotbar(ItemDrop.ItemData item)
        {
            return item.m_gridPos.y == 0 && item.m_gridPos.x < 8;
        }

        internal static Link ForItem(ItemDrop.ItemData item)
        {
            // Linear search over Active; a null argument or no match gives null.
            return item == null ? null : Active.Find(link => link.Item == item);
        }

        internal static Link ForAnimal(Character animal)
        {
            return animal == null ? null : Active.Find(link => link.Tame == animal);
        }

        /// <summary>Die Sitzung (Peer) des Spielers, an die Nachrichten gehen.</summary>
        internal static long Session(Player player)
        {
            // Returns the owner of the player's ZDO, or 0 when the player, its view or its ZDO is
            // missing.
            var zdo = player != null && player.m_nview != null ? player.m_nview.GetZDO() : null;
            return zdo != null ? zdo.GetOwner() : 0L;
        }
    }

    internal static class Control
    {
        /// <summary>Die Leine wird ein Stück für die Hand: anlegen wie ein Werkzeug, ohne eigenen Hieb.</summary>
        internal static void MakeHandItem(GameObject go, ItemDrop.ItemData.SharedData shared, Tier tier)
        {
            // The Tool type lets the leash be equipped in the hand. Both attacks set to None and
            // empty damages keep it from striking.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_attack = new Attack { m_attackType = Attack.AttackType.None };
            shared.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };
            shared.m_damages = new DamageTypes();
            // The hand holds an item at its "attach" child.
            if (go.transform.Find("attach") == null)
            {
                new GameObject("attach").transform.SetParent(go.transform, false);
            }
        }

        /// <summary>Das Mausrad stellt mit der Leine in der Hand ihre Länge ein.</summary>
        internal static void TickWheel()
        {
            var player = Player.m_localPlayer;
            var scroll = Input.mouseScrollDelta.y;
            // Nothing happens unless the plugin is on, the wheel moved and the right hand holds a
            // leash.
            var item = player != null && Plugin.On && scroll != 0f ? player.GetRightItem() : null;
            if (!Plugin.IsLeash(item, out var tier))
            {
                return;
            }

            // Moves one step per wheel event in the scroll's direction, clamped between
            // ShortestLength and the tier's MinLength. For example, 3.0 with a step of 0.5
            // scrolled up gives 3.5, unless that cap is lower.
            var length = Mathf.Clamp(Plugin.SetLength(tier, item, item.m_quality) + Mathf.Sign(scroll) * Plugin.LengthStep, Plugin.ShortestLength, Plugin.MinLength(tier, item.m_quality));
            // Stored in the item as an invariant-culture string, so the chosen length stays with
            // the leash.
            item.m_customData[Plugin.KeyLength] = length.ToString(CultureInfo.InvariantCulture);
            LeashBar.InventoryWith(player, item)?.Changed();
            var link = Links.ForItem(item);
            if (link != null)
            {
                // An active link gets new ZDO lengths at once, so Pull uses the changed leash on
                // its next tick.
                Links.SetLengths(link.Zdo, tier, item);
            }

            player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcl_length", length.ToString("0.0", CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>Ein Bauteil, an das man Tiere anbinden kann.</summary>
    internal sealed class PostMark : MonoBehaviour
    {
    }

    internal static class Posts
    {
        /// <summary>
        /// This one constant names the knot piece and is also what Restore matches knots by.
        /// </summary>
        internal const string KnotName = "$gc_leash_knot";

        /// <summary>
        /// ZDO key for the quality of the leash inside a knot; ItemOf reads it back with a default
        /// of 1.
        /// </summary>
        private static readonly int QualityHash = "gc_leash_quality".GetStableHashCode();

        /// <summary>
        /// Compiled PostPieces patterns. The list stays null until RulesChanged first runs, which
        /// Mark triggers when needed.
        /// </summary>
        private static List<Regex> rules;

        /// <summary>Freie Plätze der Hotbar (Reihe 0, die ersten acht Spalten).</summary>
        internal static int FreeHotbarSlots(Inventory inventory)
        {
            var free = 0;
            // Capped at the inventory width, so a narrow inventory is not read past its columns.
            for (var x = 0; x < Mathf.Min(8, inventory.GetWidth()); x++)
            {
                if (inventory.GetItemAt(x, 0) == null)
                {
                    free++;
                }
            }

            return free;
        }

        internal static void CreateKnotPrefab()
        {
            var go = PrefabManager.Instance.CreateEmptyPrefab("GC_LeashKnot");
            // Persistent, so the knot is saved with the world and Restore can find it for tied
            // animals after loading.
            go.GetComponent<ZNetView>().m_persistent = true;
            var piece = go.AddComponent<Piece>();
            piece.m_name = KnotName;
            piece.m_description = "$gc_leash_knot_desc";
            // The knot cannot be removed as a building piece; Untie destroys it.
            piece.m_canBeRemoved = false;
            go.AddComponent<SphereCollider>().radius = 0.2f;
            PrefabManager.Instance.AddPrefab(go);
        }

        /// <summary>PostPieces gilt für Bauteile, die danach geladen werden.</summary>
        internal static void RulesChanged()
        {
            rules = new List<Regex>();
            // Entries are comma-separated wildcard patterns. Blank entries are skipped, and each
            // entry is trimmed before Ranks.Wildcard turns it into a regex.
            foreach (var part in Plugin.PostPieces.Value.Split(','))
            {
                if (part.Trim().Length > 0)
                {
                    rules.Add(Ranks.Wildcard(part.Trim()));
                }
            }
        }

        /// <summary>Beim Laden eines Bauteils: Pfosten ist, was zu PostPieces passt und keine eigene Benutzen-Funktion hat.</summary>
        internal static void Mark(Piece piece)
        {
            // Pieces without a ZDO, or with any Interactable among their children, are not marked.
            if (piece.m_nview == null || piece.m_nview.GetZDO() == null || piece.GetComponentInChildren<Interactable>() != null)
            {
                return;
            }

            if (rules == null)
            {
                RulesChanged();
            }

            // Matching uses the prefab name.
            var name = piece.m_nview.GetPrefabName();
            if (rules.Exists(rule => rule.IsMatch(name)))
            {
                piece.gameObject.AddComponent<PostMark>();
            }
        }

        /// <summary>Bindet das Tier der Leine am Pfosten an: die Leine geht in einen Knoten.</summary>
        internal static void Tie(Player player, Piece post, Link link)
        {
            var item = link.Item;
            // The knot spawns one unit above the post's origin.
            var knot = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("GC_LeashKnot"), post.transform.position + Vector3.up, Quaternion.identity).GetComponent<Piece>();
            var zdo = knot.m_nview.GetZDO();
            // The knot's ZDO gets everything ItemOf needs to rebuild the leash (tier, quality,
            // durability, id and set length), plus the post's uid.
            zdo.Set(Plugin.TierHash, link.Tier.Level);
            zdo.Set(QualityHash, item.m_quality);
            zdo.Set(Plugin.DurabilityHash, item.m_durability);
            zdo.Set(Plugin.LeashIdHash, item.m_customData[Plugin.KeyItemId]);
            zdo.Set(Plugin.KeyLength, Plugin.SetLength(link.Tier, item, item.m_quality));
            zdo.Set(Plugin.PostHash, post.m_nview.GetZDO().m_uid);
            // The original item leaves the player: it is unequipped, then removed from whichever
            // inventory LeashBar.InventoryWith finds.
            player.UnequipItem(item);
            LeashBar.InventoryWith(player, item)?.RemoveItem(item);
            // Switching from holder to knot makes Held, Pull and Rope use the knot as anchor.
            // TiedHash tells Restore to look for a knot after loading.
            link.Holder = null;
            link.Knot = knot;
            link.Zdo.Set(Plugin.HolderHash, 0L);
            link.Zdo.Set(Plugin.TiedHash, true);
            Links.Tell("gcl_tied", link.Tame);
        }

        /// <summary>E am Knoten: die Leine kommt an einen freien Platz, das Tier hängt wieder an der Hand.</summary>
        internal static void Untie(Player player, Piece knot)
        {
            var item = ItemOf(knot.m_nview.GetZDO());
            // The leash is rebuilt from the knot's ZDO. If it cannot be rebuilt, or LeashBar.Place
            // finds no room, the knot stays and the animal stays tied.
            if (item == null || !LeashBar.Place(player, item))
            {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gclb_no_room"));
                return;
            }

            var link = Links.Active.Find(l => l.Knot == knot);
            // The knot is destroyed before the link is looked at, so the rebuilt item is the leash
            // from here on.
            ZNetScene.instance.Destroy(knot.gameObject);
            if (link == null)
            {
                // With no link on this client, the id is stripped so the placed item starts as an
                // unused leash.
                item.m_customData.Remove(Plugin.KeyItemId);
                return;
            }

            link.Knot = null;
            link.Holder = player;
            // The link now points at the rebuilt item that LeashBar.Place put into the player's
            // slots.
            link.Item = item;
            link.Zdo.Set(Plugin.HolderHash, player.GetPlayerID());
            link.Zdo.Set(Plugin.TiedHash, false);
            Links.Tell("gcl_untied", link.Tame);
        }

        /// <summary>Die Leine, die im Knoten steckt.</summary>
        internal static ItemDrop.ItemData ItemOf(ZDO zdo)
        {
            var tier = Plugin.TierAt(zdo.GetInt(Plugin.TierHash));
            // Returns null when the stored tier is unknown or has no prefab.
            if (tier?.Prefab == null)
            {
                return null;
            }

            // Cloned from the tier prefab so every rebuild is a separate item. A missing quality
            // becomes 1 and a missing durability becomes the maximum.
            var item = tier.Prefab.m_itemData.Clone();
            item.m_quality = zdo.GetInt(QualityHash, 1);
            item.m_durability = zdo.GetFloat(Plugin.DurabilityHash, item.GetMaxDurability());
            item.m_customData[Plugin.KeyItemId] = zdo.GetString(Plugin.LeashIdHash);
            // The length goes back into m_customData as an invariant-culture string, the same form
            // Control.TickWheel stores.
            item.m_customData[Plugin.KeyLength] = zdo.GetFloat(Plugin.KeyLength).ToString(CultureInfo.InvariantCulture);
            return item;
        }
    }

    /// <summary>Das Seil zwischen Hand oder Knoten und Tier, in der Farbe der Stufe.</summary>
    internal static class Rope
    {
        private const string Name = "GC_LeashRope";

        internal static void Tick()
        {
            foreach (var link in Links.Active)
            {
                if (link.Tame == null)
                {
                    continue;
                }

                // The rope is a LineRenderer child of the animal, found by name each tick.
                var line = link.Tame.transform.Find(Name)?.GetComponent<LineRenderer>();
                // The rope is created only for a held link, in the tier's colour.
                if (line == null && Links.Held(link))
                {
                    var go = new GameObject(Name);
                    go.transform.SetParent(link.Tame.transform, false);
                    line = go.AddComponent<LineRenderer>();
                    line.positionCount = 2;
                    line.startWidth = line.endWidth = 0.04f;
                    line.material = new Material(Shader.Find("Sprites/Default"));
                    line.startColor = line.endColor = link.Tier.Color;
                }

                if (line == null)
                {
                    continue;
                }

                // The rope is hidden rather than destroyed while the leash is not held, so it
                // reappears without being rebuilt.
                line.enabled = Links.Held(link);
                if (line.enabled)
                {
                    // From the knot, or from the holder's hand.
                    line.SetPosition(0, link.Knot != null ? link.Knot.transform.position : link.Holder.transform.position + Vector3.up * 1.2f);
                    line.SetPosition(1, link.Tame.transform.position + Vector3.up * 0.6f);
                }
            }
        }

        internal static void Remove(Character animal)
        {
            // Release calls this; an animal without a rope is left unchanged.
            var rope = animal.transform.Find(Name);
            if (rope != null)
            {
                UnityEngine.Object.Destroy(rope.gameObject);
            }
        }
    }

    internal static class Behaviour
    {
        /// <summary>Räumt Leinen auf, deren Tier, Halter oder Knoten weg ist.</summary>
        internal static void Cleanup()
        {
            // Iterates a copy, since links are removed while looping.
            foreach (var link in Links.Active.ToArray())
            {
                if (link.Tame == null)
                {
                    // A dead animal frees its leash; an unloaded one is found again after loading.
                    if (link.Zdo == null || !link.Zdo.IsValid())
                    {
                        link.Item?.m_customData.Remove(Plugin.KeyItemId);
                    }

                    // Either way the link leaves Active. An unloaded animal's ZDO still carries
                    // the id, so Restore can add the link again.
                    Links.Active.Remove(link);
                }
                else if (!ReferenceEquals(link.Knot, null) && link.Knot == null)
                {
                    // Reached when a knot reference was stored but Unity's == reports the knot
                    // destroyed, which the ReferenceEquals check separates from "never tied"; the
                    // animal is released.
                    Links.Release(link, "gcl_released");
                }
                else if (link.Knot == null && link.Holder == null)
                {
                    // Neither knot nor holder: the link is removed without Release, so the ZDO and
                    // the item keep their leash data.
                    Links.Active.Remove(link);
                }
            }
        }
    }
}
