/*
 * Finds, among a suit's renderers, each material slot whose name gives a blood part and that has a
 * colour map, and groups those slots by the pair of map and part. Show gets a shared composite for
 * each slot from Type05BloodAssets and writes it through a property block. FadeTo instead gives
 * each group a private target, which Tick redraws until the fade ends and then settles through
 * Show. Release writes the original maps back and returns every composite. Each writer acquires
 * the new texture before releasing the old one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrataVex;

// The blood level of one suit's renderers: each material that shows a blood part has its colour map
// swapped, through a property block, for a composite of that map with the part's sheet at the level.
// A level change can also cross-fade from the previous level's sheet over the coat fade.
internal sealed class Type05BloodCoat
{
    private static readonly int BaseColorMapId = Shader.PropertyToID("_BaseColorMap");

    /// <summary>
    /// One block is reused for every write; each write first reads that slot's current block, so
    /// nothing carries over between renderers.
    /// </summary>
    private static MaterialPropertyBlock _scratch;

    private readonly Slot[] _slots;
    /// <summary>
    /// Index into _slots of the blood material in slot 0 of the renderer named Type05Plate, or -1
    /// when there is none.
    /// </summary>
    private readonly int _plateSlot = -1;
    /// <summary>
    /// Groups are distinct pairs of base map and part. _groupMaps and _groupParts are parallel, and
    /// each slot refers to its group by index.
    /// </summary>
    private readonly Texture[] _groupMaps;
    private readonly Type05BloodPart[] _groupParts;
    /// <summary>
    /// One private target per group while a fade runs, null otherwise; these targets are not shared
    /// or reference counted.
    /// </summary>
    private readonly RenderTexture[] _fadeTargets;
    private double _fadeStart;

    /// <summary>
    /// False until the first Show or FadeTo, and again after Release. It lets a first Show(0) skip
    /// the renderers, which still show their own maps.
    /// </summary>
    private bool _applied;

    public Type05BloodCoat(Renderer[] renderers)
    {
        var slots = new List<Slot>();
        var maps = new List<Texture>();
        var parts = new List<Type05BloodPart>();
        for (var index = 0; index < renderers.Length; index++)
        {
            var renderer = renderers[index];
            if (renderer == null)
            {
                continue;
            }

            var isPlate = renderer.name == "Type05Plate";
            var materials = renderer.sharedMaterials;
            for (var slot = 0; slot < materials.Length; slot++)
            {
                var material = materials[slot];
                var part = material != null ? Type05BloodRules.PartFor(material.name) : Type05BloodPart.None;
                // A material counts only when its name gives a blood part and it has a non-null
                // _BaseColorMap.
                var baseMap = part != Type05BloodPart.None && material.HasProperty(BaseColorMapId)
                    ? material.GetTexture(BaseColorMapId)
                    : null;
                if (baseMap == null)
                {
                    continue;
                }

                var group = 0;
                // Linear search for a group with the same texture object and part. When none
                // matches, group ends equal to maps.Count, which is the index the new entry gets.
                while (group < maps.Count && (!ReferenceEquals(maps[group], baseMap) || parts[group] != part))
                {
                    group++;
                }

                if (group == maps.Count)
                {
                    maps.Add(baseMap);
                    parts.Add(part);
                }

                // The plate is recorded only when its first slot passed the blood checks above.
                if (isPlate && slot == 0)
                {
                    _plateSlot = slots.Count;
                }

                slots.Add(new Slot { Renderer = renderer, Index = slot, Part = part, BaseMap = baseMap, Group = group });
            }
        }

        _slots = slots.ToArray();
        _groupMaps = maps.ToArray();
        _groupParts = parts.ToArray();
        _fadeTargets = new RenderTexture[_groupMaps.Length];
        if (_slots.Length == 0)
        {
            Plugin.Log.LogWarning(
                $"[Type05] blood coat: none of {renderers.Length} renderers shows a blood material; no coat");
        }
    }

    internal static void SetBaseMap(Renderer renderer, int index, Texture map)
    {
        _scratch ??= new MaterialPropertyBlock();
        // Reading the slot's block first keeps any other properties already set for that material
        // index.
        renderer.GetPropertyBlock(_scratch, index);
        _scratch.SetTexture(BaseColorMapId, map);
        renderer.SetPropertyBlock(_scratch, index);
    }

    // Shows the level at once, ending any fade. A level of zero restores every base map and
    // releases the composites.
    public void Show(byte level)
    {
        if (!_applied && level == 0)
        {
            _applied = true;
            Shown = 0;
            return;
        }

        _applied = true;
        for (var index = 0; index < _slots.Length; index++)
        {
            ref var slot = ref _slots[index];
            // Acquire runs before the old composite is released. Re-showing the same level raises
            // the shared count to 2 and then drops it back to 1, so the composite is not destroyed
            // and redrawn.
            var wanted = level > 0 ? Type05BloodAssets.Acquire(slot.BaseMap, slot.Part, level) : null;
            var old = slot.Composite;
            slot.Composite = wanted;
            if (wanted != null)
            {
                Write(ref slot, wanted);
            }
            else if (slot.Coated)
            {
                // Level 0, or a failed Acquire, puts the material's own map back if a composite or
                // fade target was showing.
                Write(ref slot, slot.BaseMap);
            }

            if (old is not null)
            {
                Type05BloodAssets.Release(old);
            }
        }

        // Any fade in progress ends here, since every slot has just been given its final texture.
        DropFade();
        Shown = level;
    }

    // Cross-fades from the previous level's sheet to this level's over the coat fade, starting at
    // `start`; Tick advances it.
    public void FadeTo(byte level, double start)
    {
        if (Fading)
        {
            Show(Shown); // the fade starting again over its own end: settle first
        }

        if (level == 0 || _slots.Length == 0)
        {
            Show(level);
            return;
        }

        // Each group gets a private target. If any creation fails, the targets already made are
        // destroyed and the level is shown at once.
        for (var group = 0; group < _fadeTargets.Length; group++)
        {
            _fadeTargets[group] = Type05BloodAssets.CreateTarget(
                _groupMaps[group],
                $"Type05BloodFade_{_groupParts[group]}");
            if (_fadeTargets[group] == null)
            {
                DropFade();
                Show(level);
                return;
            }
        }

        _applied = true;
        Fading = true;
        Shown = level;
        _fadeStart = start;
        // Draws the starting state, the sheet for the level below at full alpha, before the
        // targets replace anything on screen. For level 1 that sheet is Sheet(part, 0), which is
        // null, so the fade starts from the bare base map.
        ComposeFade(0f);

        for (var index = 0; index < _slots.Length; index++)
        {
            ref var slot = ref _slots[index];
            var old = slot.Composite;
            // The slot holds no shared composite during a fade; the Show at the end of the fade
            // acquires one.
            slot.Composite = null;
            Write(ref slot, _fadeTargets[slot.Group]);
            if (old is not null)
            {
                Type05BloodAssets.Release(old);
            }
        }
    }

    public byte Shown { get; private set; }
    public bool Fading { get; private set; }

    // One frame of a fade in progress; a finished fade settles on the shared composites.
    public void Tick(double now)
    {
        if (!Fading)
        {
            return;
        }

        // Over two seconds: at 0.5 s the fade is 0.25, which draws the lower level's sheet at 0.75
        // and the new one at 0.25.
        var fade = Type05BloodRules.CoatFade(_fadeStart, now);
        if (fade >= 1f)
        {
            // Finished: Show acquires the shared composites, writes them and destroys the fade
            // targets.
            Show(Shown);
            return;
        }

        ComposeFade(fade);
    }

    private void ComposeFade(float fade)
    {
        for (var group = 0; group < _fadeTargets.Length; group++)
        {
            var part = _groupParts[group];
            // The fade always runs from the level just below Shown, whatever level was showing
            // before.
            Type05BloodAssets.Compose(
                _fadeTargets[group],
                _groupMaps[group],
                Type05BloodAssets.Sheet(part, Shown - 1),
                1f - fade,
                Type05BloodAssets.Sheet(part, Shown),
                fade);
        }
    }

    private void DropFade()
    {
        for (var group = 0; group < _fadeTargets.Length; group++)
        {
            if (_fadeTargets[group] is not null)
            {
                Type05BloodAssets.DestroyTarget(_fadeTargets[group]);
                _fadeTargets[group] = null;
            }
        }

        Fading = false;
    }

    private static void Write(ref Slot slot, Texture map)
    {
        // Coated is true for any map other than the material's own, whether a composite or a fade
        // target; Show and Release check it to know when to restore.
        slot.Coated = !ReferenceEquals(map, slot.BaseMap);
        // A destroyed renderer gets no write, but the slot's state still changes.
        if (slot.Renderer != null)
        {
            SetBaseMap(slot.Renderer, slot.Index, map);
        }
    }

    // The composite for the plate's first material at the level, for a caller that draws the plate
    // itself; the caller releases it.
    public RenderTexture AcquirePlate(byte level, out Texture baseMap)
    {
        // baseMap is set whenever a plate slot exists, even when the composite returned is null.
        baseMap = _plateSlot >= 0 ? _slots[_plateSlot].BaseMap : null;
        if (level <= 0 || baseMap == null)
        {
            return null;
        }

        return Type05BloodAssets.Acquire(baseMap, _slots[_plateSlot].Part, level);
    }

    /// <summary>
    /// After this, the next Show(0) is skipped again, because _applied is false and every material
    /// already shows its own map.
    /// </summary>
    public void Release()
    {
        for (var index = 0; index < _slots.Length; index++)
        {
            ref var slot = ref _slots[index];
            if (slot.Coated)
            {
                Write(ref slot, slot.BaseMap);
            }

            if (slot.Composite is not null)
            {
                Type05BloodAssets.Release(slot.Composite);
            }

            slot.Composite = null;
        }

        DropFade();
        Shown = 0;
        _applied = false;
    }

    /// <summary>
    /// Kept in an array and changed through ref, because writes to a local copy of the struct would
    /// be lost.
    /// </summary>
    private struct Slot
    {
        public Renderer Renderer;
        public int Index;
        public Type05BloodPart Part;
        public Texture BaseMap;
        public int Group;
        public RenderTexture Composite;
        public bool Coated;
    }
}
