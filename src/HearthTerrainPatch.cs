/*
 * Rewrites the terrain level, raise and smooth methods, and optionally a rune assembly's
 * adjustTerrain, so that each edited vertex can also queue a fill record when a voxel floor sits
 * below the heightmap surface there. Each transpiler swaps one Mathf.Clamp or Mathf.Lerp call, or
 * appends after one array store, and routes the value and loop locals into a static hook. That
 * hook still returns the original result. The hooks find the floor in a voxel grid opened lazily
 * once per outermost call and add encoded records to a shared ToolAction. The prefix and finalizer
 * track nesting depth, and only the outermost finalizer saves the collected records into the
 * zone's ZDO.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace CrossModCompat
{
    /// <summary>Makes raising, leveling, and smoothing also fill pickaxe cuts that dig below the surface.</summary>
    internal static class HearthTerrainPatch
    {
        /// <summary>
        /// Rune is null when no rune assembly was given, despite the required modifier, because
        /// Prepare assigns it with the null-forgiving operator.
        /// </summary>
        internal sealed class ToolMembers { internal required RuneMembers Rune { get; init; } }
        internal sealed class RuneMembers
        {
            internal required FieldInfo Holder { get; init; }
            internal required AccessTools.FieldRef<object, Dictionary<TerrainComp, float[]>> Bases { get; init; }
            internal required FieldInfo LevelDeltas { get; init; }
            internal required FieldInfo ModifiedHeights { get; init; }
        }
        /// <summary>
        /// clearState resets depth and the pending action. The group needs the replay group, whose
        /// Members state every hook reads through Writing.
        /// </summary>
        internal static readonly PatchGroup<ToolMembers> Group = new("Terrain.HearthBelow", clearState: ClearTools, requires: HearthReplayPatch.Group);
        /// <summary>
        /// Private TerrainComp fields read by the hooks at run time; the IL matchers use the
        /// FieldInfo fields below instead.
        /// </summary>
        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> heightmap = AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> netView = AccessTools.FieldRefAccess<TerrainComp, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> smoothDelta = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, int> compWidth = AccessTools.FieldRefAccess<TerrainComp, int>("m_width");
        private static readonly MethodInfo clamp = Guard.Method(typeof(Mathf), nameof(Mathf.Clamp), typeof(float), [typeof(float), typeof(float), typeof(float)]);
        private static readonly MethodInfo lerp = Guard.Method(typeof(Mathf), nameof(Mathf.Lerp), typeof(float), [typeof(float), typeof(float), typeof(float)]);
        private static readonly FieldInfo levelDelta = Guard.Field(
            typeof(TerrainComp),
            "m_levelDelta",
            typeof(float[]));
        private static readonly FieldInfo modifiedHeight = Guard.Field(
            typeof(TerrainComp),
            "m_modifiedHeight",
            typeof(bool[]));
        private static readonly FieldInfo vectorY = Guard.Field(typeof(Vector3), "y", typeof(float));
        /// <summary>
        /// Indexer getters of the rune holder's dictionaries, matched as calls in the adjustTerrain
        /// IL.
        /// </summary>
        private static readonly MethodInfo deltaItem = Guard.Getter(typeof(Dictionary<TerrainComp, float[]>), "Item", typeof(float[]));
        private static readonly MethodInfo heightItem = Guard.Getter(typeof(Dictionary<TerrainComp, bool[]>), "Item", typeof(bool[]));
        /// <summary>
        /// Hook targets placed into the rewritten IL; their parameter lists must match the order in
        /// which Redirect and Arguments push values.
        /// </summary>
        private static readonly MethodInfo levelVertex = Injected(nameof(LevelVertex));
        private static readonly MethodInfo raiseVertex = Injected(nameof(RaiseVertex));
        private static readonly MethodInfo raiseSkipped = Injected(nameof(RaiseSkipped));
        private static readonly MethodInfo smoothVertex = Injected(nameof(SmoothVertex));
        private static readonly MethodInfo foundationVertex = Injected(nameof(FoundationVertex));
        private const string Unreadable = "Terrain.HearthBelow: saved terrain is unreadable; this edit does not fill pickaxe cuts.";
        /// <summary>
        /// Zone keys already warned about hitting the carve cap, so each zone warns at most once
        /// per process.
        /// </summary>
        private static readonly HashSet<long> full = [];
        /// <summary>
        /// The record collector for the current outermost tool call; null between calls and until
        /// the first hook asks for a floor.
        /// </summary>
        private static ToolAction? action;
        /// <summary>
        /// Nesting count of rewritten methods in progress, raised by Begin and lowered by End.
        /// </summary>
        private static int depth;
        private static void ClearTools() { depth = 0; action = null; }

        /// <summary>
        /// Returns early when already installed or when the hearth assembly is absent. Without a
        /// rune assembly the three base terrain methods are still rewritten and adjustTerrain is
        /// left alone.
        /// </summary>
        internal static void Prepare(Assembly? hearth, Assembly? rune)
        {
            if (Group.Installed || Group.Absent(hearth, "HearthBelow")) return;
            Guard.Build(hearth, ExpectedBuilds.HearthBelow);
            MethodInfo level = Guard.Method(typeof(TerrainComp), "LevelTerrain", typeof(void), [typeof(Vector3), typeof(float), typeof(bool)]);
            MethodInfo raise = Guard.Method(typeof(TerrainComp), "RaiseTerrain", typeof(void), [typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(float)]);
            MethodInfo smooth = Guard.Method(typeof(TerrainComp), "SmoothTerrain", typeof(void), [typeof(Vector3), typeof(float), typeof(bool), typeof(float)]);
            MethodInfo? adjust = null;
            RuneMembers? runeMembers = null;
            if (rune is not null)
            {
                Guard.Build(rune, ExpectedBuilds.RuneMagic);
                Type pieceType = Guard.Type(rune, "ValheimMod.Monobehaviours.FoundationRune");
                Type holderType = Guard.Type(rune, "ValheimMod.TerrainHolder");
                FieldInfo holder = Guard.Field(pieceType, "terrainHolder", holderType);
                AccessTools.FieldRef<object, Dictionary<TerrainComp, float[]>> bases = HearthReplayPatch.Ref<Dictionary<TerrainComp, float[]>>(holderType, "heightsWithTerrainMods");
                FieldInfo deltas = Guard.Field(holderType, "levelDeltas", typeof(Dictionary<TerrainComp, float[]>));
                FieldInfo modified = Guard.Field(holderType, "modifiedHeights", typeof(Dictionary<TerrainComp, bool[]>));
                adjust = Guard.Method(pieceType, "adjustTerrain", typeof(bool), [typeof(TerrainComp)]);
                runeMembers = new() { Holder = holder, Bases = bases, LevelDeltas = deltas, ModifiedHeights = modified };
            }
            // State must be set before the rewrites because RewriteFoundation reads
            // Group.State.Rune while transpiling.
            Group.State = new() { Rune = runeMembers! };
            Rewrite(level, RewriteLevel);
            Rewrite(raise, RewriteRaise);
            Rewrite(smooth, RewriteSmooth);
            if (adjust is not null) Rewrite(adjust, RewriteFoundation);
        }

        private static void Rewrite(MethodInfo target, Delegate rewrite)
        {
            // The prefix and finalizer bracket every rewritten method at normal priority, which keeps
            // depth balanced across nested calls.
            Group.Prefix(target, Begin);
            Group.Transpiler(target, rewrite);
            Group.Finalizer(target, End);
        }

        internal static void Verify()
        {
            Group.Confirm("surface leveling also fills pickaxe cuts.");
        }

        /// <summary>
        /// Returns the index of the Mathf.Clamp call only when it sits in the exact store pattern
        /// levelDelta[vertex] = Clamp(levelDelta[vertex], a, b); modifiedHeight[vertex] = true.
        /// Otherwise it returns -1. The pattern begins six instructions before the call.
        /// </summary>
        private static int LevelClamp(List<CodeInstruction> code, int vertex)
        {
            int site = ILMatch.Site(code, i => code[i].Calls(clamp));
            if (!ILMatch.Sequence(code, site - 6,
                    ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(levelDelta), ILMatch.IsLoad(vertex), ILMatch.Is(OpCodes.Ldelem_R4),
                    ILMatch.Limit, ILMatch.Limit, ILMatch.Calls(clamp), ILMatch.Is(OpCodes.Stelem_R4),
                    ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(modifiedHeight), ILMatch.IsLoad(vertex), ILMatch.Is(OpCodes.Ldc_I4_1), ILMatch.Is(OpCodes.Stelem_I1)))
                return -1;
            return site;
        }

        private static IEnumerable<CodeInstruction> RewriteLevel(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return Transpile(instructions, __originalMethod, code =>
            {
                int site = LevelClamp(code, 11);
                // The local check confirms that slots 7, 8 and 10 have the types the hook pushes,
                // so a changed game build fails the transpile rather than loading wrong values.
                if (site < 0 || !ILMatch.Locals(__originalMethod, 12, (7, typeof(int)), (8, typeof(int)), (10, typeof(float)))) return false;
                // The clamp call becomes LevelVertex, fed with the same three stack values plus
                // this, the target argument, and locals 8 and 7 as x and z.
                Redirect(code, site, levelVertex, 8, 7);
                return true;
            });
        }

        private static IEnumerable<CodeInstruction> RewriteRaise(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return Transpile(instructions, __originalMethod, code =>
            {
                int site = LevelClamp(code, 13);
                // Site returns the index just after the store to local 12, so the insertion below
                // runs right after local 12 = y + local 11 is assigned.
                int assign = ILMatch.Site(code, i => ILMatch.Sequence(code, i - 5,
                    ILMatch.IsLoad(2), ILMatch.Loads(vectorY), ILMatch.IsLoad(11), ILMatch.Is(OpCodes.Add), ILMatch.IsStore(12)));
                // The assignment must come before the clamp site. The locals 10 to 13 carry step,
                // raised, height and the vertex index.
                if (site < 0 || assign < 0 || assign >= site
                    || !ILMatch.Locals(__originalMethod, 16, (7, typeof(int)), (8, typeof(int)), (10, typeof(float)), (11, typeof(float)), (12, typeof(float)), (13, typeof(int)))) return false;
                Redirect(code, site, raiseVertex, 8, 7, 11, 12);
                // Calls RaiseSkipped with no return value, so the stack is unchanged. It lets
                // vertices that never reach the clamp still get a fill.
                code.InsertRange(assign, Arguments(8, 7, 11, 12, 10).Append(new(OpCodes.Call, raiseSkipped)));
                return true;
            });
        }

        private static IEnumerable<CodeInstruction> RewriteSmooth(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return Transpile(instructions, __originalMethod, code =>
            {
                int site = ILMatch.Site(code, i => code[i].Calls(lerp));
                // Matches Lerp(local 11, value 2, local 12) followed by subtracting local 11, so
                // the hook sees the current height, target and blend.
                if (!ILMatch.Sequence(code, site - 3, ILMatch.IsLoad(11), ILMatch.IsLoad(2), ILMatch.IsLoad(12), ILMatch.Calls(lerp), ILMatch.IsLoad(11), ILMatch.Is(OpCodes.Sub))
                    || !ILMatch.Locals(__originalMethod, 15, (7, typeof(int)), (8, typeof(int)), (12, typeof(float)))) return false;
                Redirect(code, site, smoothVertex, 8, 7);
                return true;
            });
        }

        private static IEnumerable<CodeInstruction> RewriteFoundation(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return Transpile(instructions, __originalMethod, code =>
            {
                // Uses the first Stelem_I1 in the method; the sequence check below rejects it
                // unless it is the modifiedHeights[local 12] = true store.
                int store = ILMatch.Site(code, i => code[i].opcode == OpCodes.Stelem_I1);
                RuneMembers? members = Group.State.Rune;
                // Without rune members there is nothing to match, and this transpile reports
                // failure.
                if (members is null) return false;
                if (!ILMatch.Sequence(code, store - 15,
                        ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(members.Holder), ILMatch.Loads(members.LevelDeltas), ILMatch.Is(OpCodes.Ldarg_1), ILMatch.Calls(deltaItem),
                        ILMatch.IsLoad(12), ILMatch.IsLoad(15), ILMatch.Is(OpCodes.Stelem_R4),
                        ILMatch.Is(OpCodes.Ldarg_0), ILMatch.Loads(members.Holder), ILMatch.Loads(members.ModifiedHeights), ILMatch.Is(OpCodes.Ldarg_1), ILMatch.Calls(heightItem),
                        ILMatch.IsLoad(12), ILMatch.Is(OpCodes.Ldc_I4_1), ILMatch.Is(OpCodes.Stelem_I1))
                    || !ILMatch.Locals(__originalMethod, 16, (7, typeof(bool)), (9, typeof(int)), (10, typeof(int)), (15, typeof(float))))
                    return false;
                // Appended after that store: local 7 = local 7 | FoundationVertex(holder, comp, x
                // = local 10, z = local 9, delta = local 15). The method's bool result therefore
                // also turns true when a fill was queued.
                code.InsertRange(store + 1, [Load(7), new(OpCodes.Ldarg_0), new(OpCodes.Ldfld, members.Holder), new(OpCodes.Ldarg_1), Load(10), Load(9), Load(15), new(OpCodes.Call, foundationVertex), new(OpCodes.Or), new(OpCodes.Stloc_S, (byte)7)]);
                return true;
            });
        }

        /// <summary>
        /// Defers to the group, which applies edit to the instruction list and reports the given
        /// message when edit returns false.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase method, Func<List<CodeInstruction>, bool> edit)
            => Group.Transpile(method, instructions, "terrain IL changed on " + method.Name, edit);
        /// <summary>
        /// Retargets the existing call and inserts the extra arguments before it, so the original
        /// operands stay on the stack beneath them.
        /// </summary>
        private static void Redirect(List<CodeInstruction> code, int site, MethodInfo hook, params int[] locals)
        { code[site].operand = hook; code.InsertRange(site, Arguments(locals)); }
        /// <summary>
        /// Pushes this and the first argument, then each listed local in order.
        /// </summary>
        private static IEnumerable<CodeInstruction> Arguments(params int[] locals)
            => new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1) }.Concat(locals.Select(Load));
        private static CodeInstruction Load(int local) => new(OpCodes.Ldloc_S, (byte)local);
        /// <summary>
        /// Finds one of this class's own static hooks by name; the nameof calls keep the names in
        /// step.
        /// </summary>
        private static MethodInfo Injected(string name)
            => AccessTools.DeclaredMethod(typeof(HearthTerrainPatch), name)!;

        /// <summary>
        /// Returns exactly what the replaced Clamp would return. The fill height is target.y plus
        /// the clamp correction. For example, target.y 30, value 2 and clamp range [-1, 1] give 30
        /// + 1 - 2 = 29.
        /// </summary>
        private static float LevelVertex(float value, float minimum, float maximum, TerrainComp comp, Vector3 target, int x, int z)
        {
            float clamped = Mathf.Clamp(value, minimum, maximum);
            // The same value is used as both the target and the surface, so Queue fills straight
            // to it.
            float delta = target.y + clamped - value;
            if (Writing(out HearthReplayPatch.Members? m) && Floor(m, comp, x, z, out float floor)) Queue(m, comp, x, z, floor, delta, delta);
            return clamped;
        }

        /// <summary>
        /// The surface is the component's world y plus raised, shifted by how much the clamp
        /// changed the value.
        /// </summary>
        private static float RaiseVertex(float value, float minimum, float maximum, TerrainComp comp, Vector3 target, int x, int z, float step, float raised)
        {
            float clamped = Mathf.Clamp(value, minimum, maximum);
            if (Writing(out HearthReplayPatch.Members? m))
                RaiseFill(m, comp, target, x, z, step, comp.transform.position.y + raised + clamped - value);
            return clamped;
        }

        /// <summary>
        /// Fills only when raised is below height, using height as the surface.
        /// </summary>
        private static void RaiseSkipped(TerrainComp comp, Vector3 target, int x, int z, float step, float raised, float height)
        {
            if (raised >= height || !Writing(out HearthReplayPatch.Members? m)) return;
            RaiseFill(m, comp, target, x, z, step, comp.transform.position.y + height);
        }

        /// <summary>
        /// A non-positive step queues nothing. The fill rises at most one step above the floor or
        /// above target.y, whichever is lower.
        /// </summary>
        private static void RaiseFill(HearthReplayPatch.Members m, TerrainComp comp, Vector3 target, int x, int z, float step, float surface)
        {
            if (step <= 0f || !Floor(m, comp, x, z, out float floor)) return;
            Queue(m, comp, x, z, floor, Mathf.Min(target.y + step, floor + step), surface);
        }

        /// <summary>
        /// Splits a flat vertex index into x and z using a row length of width + 1. With width 64,
        /// vertex 130 gives x 0 and z 2.
        /// </summary>
        internal static void PrecisionRaise(TerrainComp comp, Vector3 target, float step, int vertex, float surface)
        {
            int width = compWidth(comp) + 1;
            if (Writing(out HearthReplayPatch.Members? m))
                RaiseFill(m, comp, target, vertex % width, vertex / width, step, surface);
        }

        internal static void PrecisionSmooth(TerrainComp comp, Vector3 target, int vertex, float surface)
        {
            int width = compWidth(comp) + 1;
            int x = vertex % width;
            int z = vertex / width;
            if (Writing(out HearthReplayPatch.Members? m) && Floor(m, comp, x, z, out float floor))
                Queue(m, comp, x, z, floor, floor + Mathf.Clamp(target.y - floor, -1f, 1f), surface);
        }

        /// <summary>
        /// Returns the unchanged Lerp result. The surface applies the same plus or minus 1 limit to
        /// the accumulated smoothDelta.
        /// </summary>
        private static float SmoothVertex(float height, float target, float blend, TerrainComp comp, Vector3 worldTarget, int x, int z)
        {
            float smoothed = Mathf.Lerp(height, target, blend);
            if (Writing(out HearthReplayPatch.Members? m) && Floor(m, comp, x, z, out float floor))
            {
                float delta = smoothDelta(comp)[z * (compWidth(comp) + 1) + x];
                // Example: height 5, delta 0.5 and smoothed 6 clamp 1.5 to 1, giving a surface 5.5
                // above the component's world y.
                float surface = comp.transform.position.y + height + Mathf.Clamp(delta + smoothed - height, -1f, 1f) - delta;
                // Moves the fill from the floor toward the world target by blend, at most 1 unit.
                // Floor 10, target 14 and blend 0.5 give 10 + clamp(2) = 11.
                Queue(m, comp, x, z, floor, floor + Mathf.Clamp((worldTarget.y - floor) * blend, -1f, 1f), surface);
            }
            return smoothed;
        }

        /// <summary>
        /// Rebuilds the surface from the holder's stored base heights plus the new delta. It queues
        /// a fill up to that surface and returns whether a record was added.
        /// </summary>
        private static bool FoundationVertex(object terrainHolder, TerrainComp comp, int x, int z, float delta)
        {
            if (!Writing(out HearthReplayPatch.Members? m) || Group.State.Rune is not { } rune) return false;
            Heightmap map = heightmap(comp);
            float baseHeight = rune.Bases(terrainHolder)[comp][z * (map.m_width + 1) + x];
            float surface = map.transform.position.y + baseHeight + delta;
            return Floor(m, comp, x, z, out float floor) && Queue(m, comp, x, z, floor, surface, surface);
        }

        /// <summary>
        /// Hooks act only while this group is enabled and the replay group has its Members state.
        /// </summary>
        private static bool Writing([NotNullWhen(true)] out HearthReplayPatch.Members? m)
        {
            m = Group.Enabled ? HearthReplayPatch.Group.State : null;
            return m is not null;
        }

        /// <summary>
        /// Finds the top of the voxel floor under vertex (x, z) and succeeds only when it lies more
        /// than 0.001 below the heightmap surface there.
        /// </summary>
        private static bool Floor(HearthReplayPatch.Members m, TerrainComp comp, int x, int z, out float floor)
        {
            floor = 0f;
            // Outside a bracketed call, without a net view, or on a non-owner client, nothing is
            // queued.
            if (depth == 0 || netView(comp) is null || !comp.IsOwner()) return false;
            // The first call in an outermost action opens the grid. Later calls reuse it, even
            // when opening failed, so a failed sync is not retried during the same action.
            action ??= Open(m, comp);
            if (action.Comp != comp || action.Grid is not { } grid || action.Density is not { } values) return false;
            Heightmap map = heightmap(comp);
            // Grid rows are indexed by whole units, which only works when both the grid spacing
            // and the heightmap scale are 1.
            if (grid.Spacing != 1f || map.m_scale != 1f) throw new NotSupportedException("HearthBelow terrain grid spacing changed.");
            grid.Column(VertexPosition(map, x, z), out int gx, out int gz);
            if (!grid.Owns(gx, gz)) return false;
            float Sample(int y) => values[grid.Index(gx, y, gz)];
            int top = grid.NY - 1;
            // A positive sample in the top cell means the column is not open to the top, so no
            // floor is reported.
            if (Sample(top) > 0f) return false;
            // Scans downward for the highest positive sample directly below a non-positive one,
            // stopping at cell 2.
            for (int y = top - 1; y >= 2; y--)
            {
                float lower = Sample(y), upper = Sample(y + 1);
                if (lower <= 0f || upper > 0f) continue;
                // Linear interpolation of the zero crossing. With lower 0.5 and upper -0.5 the
                // floor lies halfway, at y + 0.5.
                floor = grid.Origin.y + y + lower / (lower - upper);
                // Only the highest crossing counts; if it is not below the surface the column gets
                // no fill.
                return floor < map.transform.position.y + map.GetHeight(x, z) - .001f;
            }
            return false;
        }

        private static ToolAction Open(HearthReplayPatch.Members m, TerrainComp comp)
        {
            long key = m.ZoneKey(comp.transform.position);
            // A failed sync warns and yields an action without a grid, so Floor rejects every
            // vertex for the rest of this action.
            if (!m.Sync(comp, key)) { CompatibilityInstaller.Warning(Unreadable); return new(m, comp, null); }
            object? zone = m.GetZone(heightmap(comp));
            return new(m, comp, zone is null ? null : new HearthReplayPatch.VoxelGrid(m, zone));
        }

        /// <summary>
        /// Integer division centres the grid. With width 64, x = 0 maps to 32 cells left of the
        /// transform.
        /// </summary>
        private static Vector3 VertexPosition(Heightmap map, int x, int z)
            => map.transform.position + new Vector3((x - map.m_width / 2) * map.m_scale, 0f, (z - map.m_width / 2) * map.m_scale);

        /// <summary>
        /// Adds one encoded fill record and returns true, or returns false when the numbers are
        /// invalid or leave no room above the floor.
        /// </summary>
        private static bool Queue(HearthReplayPatch.Members m, TerrainComp comp, int x, int z, float floor, float target, float surface)
        {
            if (float.IsNaN(target) || float.IsNaN(surface) || float.IsInfinity(surface)) return false;
            // The fill never rises above the surface, so the tag value target - surface is always
            // zero or negative.
            target = Mathf.Min(target, surface);
            // Fills within 0.001 of the floor are dropped as empty.
            if (target <= floor + .001f) return false;
            Vector3 world = VertexPosition(heightmap(comp), x, z);
            world.y = target;
            if (action is null) return false;
            action.Records.Add(m.Encode(world, floor, HearthReplayPatch.Tagged(target - surface)));
            return true;
        }

        /// <summary>
        /// Only the outermost entry clears the action; nested rewritten calls share it.
        /// </summary>
        internal static void Begin() { if (depth++ == 0) action = null; }
        internal static Exception? End(Exception? __exception)
        {
            // Inner exits only lower the count. Returning the exception unchanged lets Harmony
            // rethrow it.
            if (--depth > 0) return __exception;
            ToolAction? done = action;
            action = null;
            // A call that threw, or that queued nothing, saves nothing; its records are dropped.
            if (__exception is null && done is not null && done.Records.Count > 0) Save(done.Members, done);
            return __exception;
        }

        private static void Save(HearthReplayPatch.Members m, ToolAction done)
        {
            ZDO zone = netView(done.Comp).GetZDO();
            // A read result of 2 means the saved data is unreadable; the warning is issued and
            // nothing is written.
            if (m.Read(zone.GetByteArray(m.DataKey, null), out IList saved) == 2) { CompatibilityInstaller.Warning(Unreadable); return; }
            HashSet<Vector3> points = [];
            // Keeps the first record for each point and drops later duplicates from the same
            // action.
            List<object> records = done.Records.Where(operation => points.Add(m.PointOf(operation))).ToList();
            // Exceeding the zone cap drops the whole batch, not just the overflow.
            if (saved.Count + records.Count > m.Cap().Value)
            {
                if (full.Add(m.ZoneKey(done.Comp.transform.position))) CompatibilityInstaller.Warning(
                    "Terrain.HearthBelow: HearthBelow's carve limit for this zone is reached; surface edits no longer fill pickaxe cuts here.");
                return;
            }
            // One id is shared by every record from this action before they are appended and
            // written back.
            int id = m.NewId();
            foreach (object item in records) { m.SetId(item, id); saved.Add(item); }
            zone.Set(m.DataKey, m.Serialize(saved));
            // With a grid, the new records are also applied to the local voxel zone and that zone
            // is rushed.
            if (done.Grid is { } grid)
            {
                HearthReplayPatch.ApplyOwn(m, grid, heightmap(done.Comp), records);
                m.Rush(grid.Zone);
            }
        }

        /// <summary>
        /// State for one outermost tool call. Density is read once from the grid, and Records
        /// collects encoded fills until End saves them.
        /// </summary>
        private sealed class ToolAction(HearthReplayPatch.Members members, TerrainComp comp, HearthReplayPatch.VoxelGrid? grid)
        { internal readonly HearthReplayPatch.Members Members = members; internal readonly TerrainComp Comp = comp; internal readonly HearthReplayPatch.VoxelGrid? Grid = grid; internal readonly float[]? Density = grid?.Density; internal readonly List<object> Records = []; }
    }
}
