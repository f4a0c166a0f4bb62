/*
 * Marks unique and legendary items in the inventory UI. Install adds late postfixes: one after
 * InventoryGrid.UpdateGui tints a frame behind each slot holding a grade 1 or 2 item, and one
 * after CreateItemTooltip colours the tooltip title and prefixes a grade label. Grades come from
 * Plugin.GradeForPrefab by drop prefab name. Frame images are created once per slot, cached in a
 * weak table, and share one generated sprite.
 */
using HarmonyLib;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace UniqueLootControl
{
    internal static class EquipmentGradeUi
    {
        /// <summary>
        /// Entries do not keep an InventoryElement alive; each element's frame image is created
        /// once and reused.
        /// </summary>
        private static readonly ConditionalWeakTable<InventoryElement, Image> GradeLayers = new ConditionalWeakTable<InventoryElement, Image>();
        private static Sprite gradeFrame;

        /// <summary>
        /// Any null along the chain, including a missing plugin instance, yields grade 0.
        /// </summary>
        private static int GetEquipmentGrade(ItemDrop.ItemData item) => Plugin.Instance?.GradeForPrefab(item?.m_dropPrefab?.name) ?? 0;

        /// <summary>
        /// Priority.Last runs these postfixes after other patches on the same methods, so their
        /// output is styled last.
        /// </summary>
        internal static void Install(Harmony harmony) {
            harmony.Patch(AccessTools.DeclaredMethod(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui)),
                postfix: new HarmonyMethod(typeof(EquipmentGradeUi), nameof(StyleEquipmentSlots)) { priority = Priority.Last });
            harmony.Patch(AccessTools.DeclaredMethod(typeof(InventoryGrid), "CreateItemTooltip"),
                postfix: new HarmonyMethod(typeof(EquipmentGradeUi), nameof(StyleEquipmentTooltip)) { priority = Priority.Last });
        }

        /// <summary>
        /// For each listed method that exists and is patched, it removes only postfixes owned by
        /// the given owner id whose patch method is nested in the named tooltip type; other owners'
        /// patches stay.
        /// </summary>
        internal static void RemoveLegacyPatches(Harmony harmony) {
            foreach (var item in new[] {
                AccessTools.DeclaredMethod(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui)),
                AccessTools.DeclaredMethod(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(int) }),
                AccessTools.DeclaredMethod(typeof(UITooltip), nameof(UITooltip.UpdateTextElements)),
                AccessTools.DeclaredMethod(typeof(UITooltip), nameof(UITooltip.LateUpdate))
            }) {
                if (item == null) { continue; }
                var info = Harmony.GetPatchInfo(item);
                if (info == null) { continue; }
                foreach (var patch in info.Postfixes) {
                    if (patch.owner == "project.valheim.absolcalibur") {
                        var patchedClass = patch.PatchMethod.DeclaringType;
                        var outerClass = patchedClass?.DeclaringType;
                        if (outerClass?.FullName == "UniqueWeapons.LegendaryWeaponTooltip") {
                            harmony.Unpatch(item, patch.PatchMethod);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// __0 and __1 are the first two arguments of CreateItemTooltip. The topic is wrapped in
        /// the grade colour, the grade label is prefixed to the text, and the tooltip is set again
        /// at the grid's anchor.
        /// </summary>
        private static void StyleEquipmentTooltip(InventoryGrid __instance,
            ItemDrop.ItemData __0, UITooltip __1) {
            int grade = GetEquipmentGrade(__0);
            if (grade == 0 || __1 == null) { return; }
            bool legendary = grade == Plugin.LegendaryVisual;
            string color = legendary ? "#F5C96A" : "#CC9AF8",
                label = legendary ? "전설" : "유니크";
            __1.Set("<color=" + color + ">" + __1.m_topic + "</color>",
                "<color=" + color + ">" + label + "</color> · " + __1.m_text,
                __instance.m_tooltipAnchor, Vector2.zero);
        }

        /// <summary>
        /// Empty slots and slots holding grade-0 items hide any existing frame without creating
        /// one. A frame is only created the first time a graded item occupies that slot.
        /// </summary>
        private static void StyleEquipmentSlots(Inventory ___m_inventory,
            System.Collections.Generic.List<InventoryElement> ___m_elements) {
            if (___m_elements == null) { return; }
            foreach (InventoryElement element in ___m_elements) {
                if (element == null || element.m_icon == null) { continue; }
                var p = element.Position;
                int grade = element.m_used ? GetEquipmentGrade(
                    ___m_inventory?.GetItemAt(p.x, p.y)) : 0;
                if (grade == 0) {
                    if (GradeLayers.TryGetValue(element, out Image hidden) && hidden != null) {
                        hidden.enabled = false;
                    }
                    continue;
                }
                var layer = GradeLayers.GetValue(element, CreateGradeLayer);
                layer.color = grade == Plugin.LegendaryVisual ? Plugin.LegendaryLootColor : Plugin.UniqueLootColor;
                layer.enabled = true;
            }
        }

        private static Image CreateGradeLayer(InventoryElement element) {
            var rect = element.m_icon.rectTransform;
            var child = new GameObject("ULC Equipment Grade", typeof(RectTransform),
                typeof(Image), typeof(LayoutElement));
            var childRect = (RectTransform)child.transform;
            childRect.SetParent(rect.parent, false);
            // Inserting at the icon's current index pushes the icon one place later, so the frame
            // draws behind it.
            childRect.SetSiblingIndex(rect.GetSiblingIndex());
            childRect.anchorMin = rect.anchorMin;
            childRect.anchorMax = rect.anchorMax;
            childRect.pivot = rect.pivot;
            // The frame extends 2 units beyond the icon on every side.
            childRect.offsetMin = rect.offsetMin - Vector2.one * 2f;
            childRect.offsetMax = rect.offsetMax + Vector2.one * 2f;
            child.GetComponent<LayoutElement>().ignoreLayout = true;
            Image image = child.GetComponent<Image>();
            // All frames share one sprite, built the first time a frame is needed.
            image.sprite = gradeFrame ?? (gradeFrame = CreateGradeFrame());
            image.type = Image.Type.Sliced;
            // Turning off raycasts lets clicks reach the slot underneath.
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Builds a 48×48 white texture where only alpha varies, so Image.color supplies the tint.
        /// left and bottom are the distances to the nearest vertical and horizontal edge. Pixel
        /// (0,0) has edge 0 and corner 0, giving alpha 245. Pixel (24,1) has edge 1 and corner 23,
        /// giving 150. Pixel (3,5) sums to 8 and lies on the corner diagonal, giving 245. All other
        /// pixels get 63.
        /// </summary>
        private static Sprite CreateGradeFrame() {
            const int size = 48;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) {
                name = "ULC Equipment Grade Frame", wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            Color32[] pixels = Enumerable.Repeat((Color32)new Color(1, 1, 1, 0), size * size).ToArray();
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    int left = Mathf.Min(x, (size - 1) - x),
                        bottom = Mathf.Min(y, (size - 1) - y),
                        edge = Mathf.Min(left, bottom),
                        corner = Mathf.Max(left, bottom);
                    byte alpha = edge == 1 ? (byte)150 : (byte)63;
                    if (edge <= 2 && corner < 9 || left >= 2 && bottom >= 2 &&
                        left + bottom == 8) { alpha = 245; }
                    pixels[y * size + x] = new Color32(255, 255, 255, alpha);
                }
            }
            texture.SetPixels32(pixels);
            // No mipmaps are generated, and the CPU-side pixel copy is released after upload.
            texture.Apply(false, true);
            // The 10-pixel border on each side matches the sliced image type, so the corner
            // brackets keep their size when the frame stretches.
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),
                100, 0, SpriteMeshType.FullRect, new Vector4(10, 10, 10, 10));
        }
    }
}
