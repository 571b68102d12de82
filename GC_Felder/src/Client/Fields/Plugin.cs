using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using GC.Server.Fields;
using HarmonyLib;
using UnityEngine;

namespace GC.Client.Fields
{
    /// <summary>
    /// Felder beim Spieler: mit dem Kultivator zeichnen, anzeigen, in Reihen
    /// bepflanzen und aufheben. Die Regeln kommen vom Server über GcFields.
    /// </summary>
    internal static class Plugin
    {
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<Color> Tint;
        internal static ConfigEntry<int> FillOpacity;
        internal static ConfigEntry<int> LineOpacity;

        // Input, read every frame while the cultivator is in the right hand, so no patch is needed:
        // G sets a corner where the player stands, and G again within CloseDistance of the first
        // corner closes the field. Delete drops an unfinished drawing, else removes the field the
        // player stands in. E held inside a field plants the piece selected in the cultivator.
        internal const KeyCode CornerKey = KeyCode.G;
        internal const KeyCode RemoveKey = KeyCode.Delete;
        internal const KeyCode PlantKey = KeyCode.E;
        const float CloseDistance = 1f;
        const string FieldPrefab = "GC_Field";

        static readonly List<Vector3> drawing = new List<Vector3>();
        static readonly List<ZDO> fields = new List<ZDO>();
        static readonly Dictionary<ZDO, GameObject> views = new Dictionary<ZDO, GameObject>();
        static GameObject preview;
        static float nextScan, nextPlant;
        // Set once a hold of E has reported why it cannot plant, so the message is not repeated.
        static bool told;

        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = ClientPlugin.Log;
            // The player's own display settings: plain settings, not synced by the server.
            Enabled     = Config.Bind("11 - Fields Display", "Enabled", true, "Felder beim Spieler: mit dem Kultivator zeichnen (G je Eckpunkt, G am ersten Punkt schließt), anzeigen, mit gehaltenem E bepflanzen, mit Entf aufheben.");
            Tint        = Config.Bind("11 - Fields Display", "Color", new Color(0.3f, 0.8f, 0.2f), "Farbe, in der Felder gezeigt werden.");
            FillOpacity = Config.Bind("11 - Fields Display", "FillOpacity", 20, new ConfigDescription("Deckkraft der Feldfläche in Prozent.", new AcceptableValueRange<int>(0, 100)));
            LineOpacity = Config.Bind("11 - Fields Display", "LineOpacity", 80, new ConfigDescription("Deckkraft des Feldrands in Prozent.", new AcceptableValueRange<int>(0, 100)));
            // A changed display setting shows in the next frame.
            Tint.SettingChanged += (s, e) => nextScan = 0f;
            FillOpacity.SettingChanged += (s, e) => nextScan = 0f;
            LineOpacity.SettingChanged += (s, e) => nextScan = 0f;
        }

        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Enabled.Value || !GcFields.Get("enabled", true) || !ClientPlugin.Allowed)
            {
                Hide();
                return;
            }
            // The fields are looked up once a second, or at once after a change.
            if (Time.time >= nextScan) Scan();
            ItemDrop.ItemData tool = player.GetRightItem();
            if (tool == null || tool.m_shared.m_name != "$item_cultivator") return;
            if (Input.GetKeyDown(CornerKey)) Corner(player);
            if (Input.GetKeyDown(RemoveKey)) Remove(player);
            if (Input.GetKey(PlantKey)) Sow(player, tool.m_shared.m_buildPieces.GetSelectedPiece());
            else told = false;
        }

        static void Corner(Player player)
        {
            Vector3 at = player.transform.position;
            int maxPoints = GcFields.Get("maxPoints", 32);
            float maxEdge = GcFields.Get("maxEdge", 50f);
            bool closing = drawing.Count > 0 && Vector3.Distance(at, drawing[0]) <= CloseDistance;
            if (closing && drawing.Count < 3)
            {
                Gc.Center(GcLoc.Get("gcf_few_points"));
                return;
            }
            if (!closing && maxPoints > 0 && drawing.Count >= maxPoints)
            {
                Gc.Center(GcLoc.Get("gcf_max_points", maxPoints));
                return;
            }
            // Closing adds the edge back to the first corner, which must keep the limit too.
            Vector3 to = closing ? drawing[0] : at;
            if (drawing.Count > 0 && maxEdge > 0f && Vector3.Distance(drawing[drawing.Count - 1], to) > maxEdge)
            {
                Gc.Center(GcLoc.Get("gcf_max_edge", Vector3.Distance(drawing[drawing.Count - 1], to), maxEdge));
                return;
            }
            if (closing)
            {
                Save(player);
                return;
            }
            drawing.Add(at);
            UnityEngine.Object.Destroy(preview);
            preview = View("GC_FieldDrawing", drawing, false);
            Paint(preview);
            Gc.Center(GcLoc.Get("gcf_corner", drawing.Count));
        }

        // The field becomes a GC_Field world object at its centre, holding its corners and creator.
        static void Save(Player player)
        {
            Vector3 centre = drawing.Aggregate(Vector3.zero, (sum, c) => sum + c) / drawing.Count;
            ZNetView view = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(FieldPrefab), centre, Quaternion.identity).GetComponent<ZNetView>();
            ZPackage points = new ZPackage();
            points.Write(drawing.Count);
            foreach (Vector3 c in drawing) points.Write(c);
            view.GetZDO().Set("points", points.GetArray());
            view.GetZDO().Set("creator", player.GetPlayerID());
            Log.LogInfo(string.Format("Felder: {0} legt ein Feld mit {1} Eckpunkten an.", player.GetPlayerName(), drawing.Count));
            Gc.Center(GcLoc.Get("gcf_done", drawing.Count));
            Discard();
            nextScan = 0f;
        }

        static void Discard()
        {
            drawing.Clear();
            UnityEngine.Object.Destroy(preview);
        }

        static void Remove(Player player)
        {
            if (drawing.Count > 0)
            {
                Discard();
                Gc.Center(GcLoc.Get("gcf_discarded"));
                return;
            }
            ZDO field = FieldAt(player.transform.position);
            if (field == null) return;
            if (!MayRemove((Removers)GcFields.Get("removeBy", 0), field.GetLong("creator"), player.GetPlayerID(), ZNet.instance.LocalPlayerIsAdminOrHost()))
            {
                Gc.Center(GcLoc.Get("gcf_not_allowed"));
                return;
            }
            // Only the field object goes, the way the game removes a piece; its plants stay.
            ZNetView view = ZNetScene.instance.FindInstance(field);
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(view.gameObject);
            Log.LogInfo(string.Format("Felder: {0} hebt ein Feld auf.", player.GetPlayerName()));
            Gc.Center(GcLoc.Get("gcf_removed"));
            nextScan = 0f;
        }

        // Without a guild mod the leaders of the creator's guild are unknown, so
        // CreatorGuildLeadersOrAdmin acts as CreatorOrAdmin.
        internal static bool MayRemove(Removers by, long creator, long me, bool admin)
        {
            switch (by)
            {
                case Removers.Everyone: return true;
                case Removers.AdminOnly: return admin;
                default: return admin || creator == me;
            }
        }

        // One piece each interval, on the free place nearest to the player. Only plants count, not
        // the cultivator's tool for tilling the ground.
        static void Sow(Player player, Piece piece)
        {
            if (Time.time < nextPlant || piece == null || piece.GetComponent<Plant>() == null && piece.GetComponent<Pickable>() == null) return;
            ZDO field = FieldAt(player.transform.position);
            if (field == null) return;
            Vector3? place = FreePlace(Points(field), SpecFor(piece), player.transform.position, GcFields.Get("reach", 10f));
            string problem = place == null ? GcLoc.Get("gcf_no_place")
                : !player.HaveRequirements(piece, Player.RequirementMode.CanBuild) ? GcLoc.Get("gcf_no_resources", piece.m_name) : null;
            if (problem != null)
            {
                if (!told) Gc.Center(problem);
                told = true;
                return;
            }
            UnityEngine.Object.Instantiate(piece.gameObject, place.Value, Quaternion.identity).GetComponent<Piece>().SetCreator(player.GetPlayerID());
            player.ConsumeResources(piece.m_resources, 0);
            nextPlant = Time.time + GcFields.Get("interval", 0.5f);
        }

        // The spacing of a piece: a plant's own growth radius plus its body, so a neighbour's body
        // stays out of its growth room; else the server's spacing for bushes, mushrooms or the rest.
        internal static Spec SpecFor(Piece piece)
        {
            Spec spec = new Spec { Piece = piece, Plant = piece.GetComponent<Plant>() };
            string name = piece.gameObject.name.ToLowerInvariant();
            if (spec.Plant != null)
            {
                CapsuleCollider body = piece.GetComponentInChildren<CapsuleCollider>();
                spec.Radius = spec.Plant.m_growRadius;
                spec.Body = body != null ? body.radius : 0f;
            }
            else if (name.Contains("mushroom")) spec.Radius = GcFields.Get("spacingMushroom", 0.5f);
            else if (name.Contains("bush")) spec.Radius = GcFields.Get("spacingBush", 1.5f);
            else spec.Radius = GcFields.Get("spacingOther", 1f);
            spec.Step = spec.Radius + spec.Body;
            return spec;
        }

        // The rows run along the field's first edge from its first corner, one step apart, and so
        // do the places in a row. Gives the free place inside the field nearest to the player
        // within reach, or null.
        internal static Vector3? FreePlace(List<Vector3> corners, Spec spec, Vector3 at, float reach)
        {
            Vector3 origin = corners[0];
            Vector3 along = corners[1] - origin;
            along.y = 0f;
            along = along.normalized;
            Vector3 across = new Vector3(-along.z, 0f, along.x);
            int i0 = Mathf.RoundToInt(Vector3.Dot(at - origin, along) / spec.Step);
            int j0 = Mathf.RoundToInt(Vector3.Dot(at - origin, across) / spec.Step);
            int n = Mathf.CeilToInt(reach / spec.Step);
            Vector3? best = null;
            float bestDistance = reach;
            for (int i = i0 - n; i <= i0 + n; i++)
            {
                for (int j = j0 - n; j <= j0 + n; j++)
                {
                    Vector3 p = origin + along * (i * spec.Step) + across * (j * spec.Step);
                    p.y = ZoneSystem.instance.GetGroundHeight(p);
                    float distance = Vector3.Distance(p, at);
                    if (distance > bestDistance || !Inside(corners, p) || !Free(p, spec.Step)) continue;
                    best = p;
                    bestDistance = distance;
                }
            }
            return best;
        }

        // A place is taken by any piece closer than one step (less a hair for rounding).
        static bool Free(Vector3 p, float step)
        {
            foreach (Collider c in Physics.OverlapSphere(p, step))
            {
                Piece other = c.GetComponentInParent<Piece>();
                if (other != null && Vector3.Distance(other.transform.position, p) < step * 0.99f) return false;
            }
            return true;
        }

        // Whether the point lies inside the outline, seen from above.
        internal static bool Inside(List<Vector3> corners, Vector3 p)
        {
            bool inside = false;
            for (int i = 0, j = corners.Count - 1; i < corners.Count; j = i++)
            {
                Vector3 a = corners[i], b = corners[j];
                if ((a.z > p.z) != (b.z > p.z) && p.x < (b.x - a.x) * (p.z - a.z) / (b.z - a.z) + a.x) inside = !inside;
            }
            return inside;
        }

        static ZDO FieldAt(Vector3 p)
        {
            return fields.FirstOrDefault(f => f.IsValid() && Inside(Points(f), p));
        }

        static List<Vector3> Points(ZDO field)
        {
            ZPackage data = new ZPackage(field.GetByteArray("points"));
            List<Vector3> points = new List<Vector3>();
            for (int n = data.ReadInt(); n > 0; n--) points.Add(data.ReadVector3());
            return points;
        }

        // Finds the fields the game knows and shows each one; views of removed fields go.
        static void Scan()
        {
            nextScan = Time.time + 1f;
            fields.Clear();
            int index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(FieldPrefab, fields, ref index)) { }
            foreach (ZDO gone in views.Keys.Where(f => !fields.Contains(f)).ToList())
            {
                UnityEngine.Object.Destroy(views[gone]);
                views.Remove(gone);
            }
            foreach (ZDO field in fields)
            {
                if (!views.ContainsKey(field)) views[field] = View("GC_FieldView " + field.m_uid, Points(field), true);
                Paint(views[field]);
            }
            if (preview != null) Paint(preview);
        }

        static void Hide()
        {
            foreach (GameObject view in views.Values) UnityEngine.Object.Destroy(view);
            views.Clear();
            fields.Clear();
            Discard();
            nextScan = 0f;
        }

        // An outline along the corners and, for a finished field, a filled face on a child (Unity
        // allows one renderer per object).
        static GameObject View(string name, List<Vector3> corners, bool finished)
        {
            GameObject go = new GameObject(name);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.material = new Material(Shader.Find("Sprites/Default"));
            line.startWidth = line.endWidth = 0.1f;
            line.loop = finished;
            line.positionCount = corners.Count;
            line.SetPositions(corners.Select(c => c + Vector3.up * 0.1f).ToArray());
            if (!finished) return go;
            GameObject face = new GameObject("Fill");
            face.transform.SetParent(go.transform, false);
            face.AddComponent<MeshFilter>().mesh = new Mesh { vertices = corners.Select(c => c + Vector3.up * 0.05f).ToArray(), triangles = Triangulate(corners) };
            face.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Sprites/Default"));
            return go;
        }

        static void Paint(GameObject view)
        {
            Color line = Tint.Value, fill = Tint.Value;
            line.a = LineOpacity.Value / 100f;
            fill.a = FillOpacity.Value / 100f;
            LineRenderer outline = view.GetComponent<LineRenderer>();
            outline.startColor = outline.endColor = outline.material.color = line;
            MeshRenderer face = view.GetComponentInChildren<MeshRenderer>();
            if (face != null) face.material.color = fill;
        }

        // Ear clipping on the ground plane, so fields that are not convex fill right as well.
        static int[] Triangulate(List<Vector3> c)
        {
            List<int> left = Enumerable.Range(0, c.Count).ToList();
            float area = 0f;
            for (int i = 0; i < c.Count; i++) area += c[i].x * c[(i + 1) % c.Count].z - c[(i + 1) % c.Count].x * c[i].z;
            if (area < 0f) left.Reverse();
            List<int> triangles = new List<int>();
            bool cut = true;
            while (left.Count > 3 && cut)
            {
                cut = false;
                for (int k = 0; k < left.Count && !cut; k++)
                {
                    int a = left[(k + left.Count - 1) % left.Count], b = left[k], d = left[(k + 1) % left.Count];
                    List<Vector3> ear = new List<Vector3> { c[a], c[b], c[d] };
                    if ((c[b].x - c[a].x) * (c[d].z - c[a].z) - (c[b].z - c[a].z) * (c[d].x - c[a].x) <= 0f) continue;
                    if (left.Any(x => x != a && x != b && x != d && Inside(ear, c[x]))) continue;
                    triangles.AddRange(new[] { a, b, d });
                    left.RemoveAt(k);
                    cut = true;
                }
            }
            if (left.Count == 3) triangles.AddRange(left);
            return triangles.ToArray();
        }
    }
}
