/*
 * Adds the emote's icon with an "Absolute Peak" caption to one page of an emote wheel. Attach
 * turns a slot number into a page and a direction, then derives position and size from the
 * existing blocks on the first page. It creates the image under that page and, when a font is
 * available, adds a caption below it. The sprite is read once from an embedded PNG and cached for
 * later calls, and Dump logs the wheel hierarchy when debug logging is on.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace AbsolutePeakEmote
{
    static class WheelIcon
    {
        const int BlocksPerPage = 8;
        const string IconObjectName = "RentaBex_AbsolutePeakIcon";
        /// <summary>
        /// The sprite is created by the first LoadSprite call and reused for every page that gets
        /// the icon.
        /// </summary>
        static Sprite _sprite;

        // Rad-Seiten mit je 8 Blöcken. Das Icon wird einmal pro Seite angelegt;
        // ist es schon vorhanden, passiert nichts.
        internal static void Attach(Component wheel, GameObject[] pages, Text infoText, int slotId)
        {
            try
            {
                // For example, slotId 10 gives page 9/8 = 1 and logical 8 - 8 = 0, while slotId 3
                // gives page 0 and logical 1.
                int page = (slotId - 1) / BlocksPerPage;
                int logical = (slotId - 2) - BlocksPerPage * page;
                if (pages == null || page >= pages.Length || pages[page] == null)
                {
                    return;
                }
                var parent = pages[page].transform;
                if (parent.Find(IconObjectName) != null)
                {
                    return;
                }
                Transform wheelT = wheel.transform;

                // Feld-Richtung: Block k liegt bei (67.5 + 45*k) Grad.
                float direction = (67.5f + 45f * logical) * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(direction), Mathf.Sin(direction));

                // --- Diagnose (bei DebugLogging): Hierarchie des Rads ausgeben
                if (Plugin.DebugLogging.Value)
                {
                    Dump(wheelT, 0);
                }

                // Alle Blöcke der ersten Seite: (Block, Position); Blöcke nahe dem Zentrum werden ignoriert.
                var blocks = new System.Collections.Generic.List<(RectTransform rt, Vector2 pos)>();
                // Reference blocks always come from page 0, whatever page the icon goes on. Their
                // positions are converted into the wheel's local space so they can be compared
                // with dir.
                if (pages.Length > 0 && pages[0] != null)
                {
                    foreach (Transform bt in pages[0].transform)
                    {
                        RectTransform rt = bt as RectTransform;
                        if (rt == null) continue;
                        Vector2 p = wheelT.InverseTransformPoint(rt.position);
                        if (p.magnitude > 5f) blocks.Add((rt, p));
                    }
                }

                // Größe aus einem vorhandenen Block in dieser Richtung, sonst 80x80.
                Vector2 buttonSize = new Vector2(80f, 80f);
                // A block counts as a template only within 22.5 degrees, half the 45-degree
                // spacing, and the closest one wins. If there is none, FirstOrDefault yields a
                // default tuple whose rt is null.
                var template = blocks.Where(r => Vector2.Angle(r.pos, dir) < 22.5f)
                                     .OrderBy(r => Vector2.Angle(r.pos, dir))
                                     .FirstOrDefault();
                Vector2 position;
                string source;
                if (template.rt != null)
                {
                    position = template.pos;
                    // A width of 1 or less keeps the 80x80 default; otherwise the smaller side
                    // gives a square, so 90x70 becomes 70x70.
                    if (template.rt.rect.width > 1f)
                        buttonSize = Vector2.one * Mathf.Min(template.rt.rect.width, template.rt.rect.height);
                    source = $"Vorlage '{template.rt.name}'";
                }
                else if (blocks.Count >= 3)
                {
                    // Keine Vorlage in dieser Richtung: Radius aus den vorhandenen Blöcken extrapolieren
                    float radius = blocks.Select(r => r.pos.magnitude).OrderBy(m => m).ElementAt(blocks.Count / 2);
                    position = dir * radius;
                    source = $"Radius {radius:0}";
                }
                else
                {
                    // Fallback: geschätzter Ring um das Zentrum
                    float baseRadius = (wheelT is RectTransform wr) ? wr.rect.width : 0f;
                    // A wheel 600 wide gives radius 198, while a width of 1 or less, or a wheel
                    // without a RectTransform, gives 160.
                    float radius2 = baseRadius > 1f ? baseRadius * 0.33f : 160f;
                    position = dir * radius2;
                    source = $"Fallback-Radius {radius2:0}";
                }

                var go = new GameObject(IconObjectName, typeof(RectTransform));
                var rect = (RectTransform)go.transform;
                rect.SetParent(parent, false);
                rect.SetAsLastSibling();
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                // The scale is clamped to 0.2..3, so a setting of 5 turns an 80-unit button into
                // 240.
                rect.sizeDelta = buttonSize * Mathf.Clamp(Plugin.WheelIconScale.Value, 0.2f, 3f);
                // position is in wheel space, so it is converted to a world point, which places
                // the icon independently of the page's own transform.
                rect.position = wheelT.TransformPoint(position);
                rect.localRotation = Quaternion.identity;

                var img = go.AddComponent<Image>();
                img.sprite = LoadSprite();
                img.preserveAspect = true;
                // The icon is not a raycast target, so it does not take pointer hits.
                img.raycastTarget = false;

                // Beschriftung "Absolute Peak" unter dem Symbol (Schrift vom Rad übernehmen)
                if (infoText != null && infoText.font != null)
                {
                    var labelGo = new GameObject("Label", typeof(RectTransform));
                    var labelRect = (RectTransform)labelGo.transform;
                    labelRect.SetParent(rect, false);
                    // The anchors span the icon's bottom edge and the pivot is the label's top, so
                    // the caption hangs below the image at 80% of its width and 30% of its height;
                    // the stretched anchors give the full width, so the size delta takes 20% off.
                    labelRect.anchorMin = new Vector2(0f, 0f);
                    labelRect.anchorMax = new Vector2(1f, 0f);
                    labelRect.pivot = new Vector2(0.5f, 1f);
                    labelRect.sizeDelta = new Vector2(rect.sizeDelta.x * -0.2f, rect.sizeDelta.y * 0.3f);
                    labelRect.anchoredPosition = Vector2.zero;
                    var label = labelGo.AddComponent<Text>();
                    label.font = infoText.font;
                    label.text = "Absolute Peak";
                    label.alignment = TextAnchor.UpperCenter;
                    label.color = infoText.color;
                    label.resizeTextForBestFit = true;
                    label.resizeTextMinSize = 8;
                    // Best fit sizes the text between 8 and the wheel's font size, with a maximum
                    // of at least 10.
                    label.resizeTextMaxSize = Mathf.Max(10, infoText.fontSize);
                    label.horizontalOverflow = HorizontalWrapMode.Overflow;
                    label.raycastTarget = false;
                }

                Plugin.Log.LogInfo($"Rad-Icon platziert (Seite {page + 1}, Feld {logical}, {source}, Pos {position}, Größe {rect.sizeDelta}).");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Rad-Icon konnte nicht platziert werden: {ex.Message}");
            }
        }

        static Sprite LoadSprite()
        {
            if (_sprite != null)
            {
                return _sprite;
            }
            using var stream = typeof(WheelIcon).Assembly.GetManifestResourceStream("AbsolutePeakEmote.wheel_icon.png");
            // Throwing here lets Attach's catch report the missing resource, and no sprite is
            // cached.
            if (stream == null)
            {
                throw new Exception("Icon-Ressource fehlt");
            }
            var data = new MemoryStream();
            stream.CopyTo(data);
            // LoadImage takes the copied bytes and replaces this 2x2 placeholder with the PNG's
            // own size.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.LoadImage(data.ToArray());
            tex.filterMode = FilterMode.Bilinear;
            _sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            return _sprite;
        }

        static void Dump(Transform t, int depth)
        {
            // Depth is capped at 4, so at most five levels are logged, each indented two spaces
            // more than its parent.
            if (depth > 4) return;
            var rt = t as RectTransform;
            Plugin.Log.LogInfo($"[Rad] {new string(' ', depth * 2)}{t.name} active={t.gameObject.activeSelf} pos={t.localPosition} size={(rt != null ? rt.rect.size.ToString() : "-")}");
            foreach (Transform c in t)
            {
                Dump(c, depth + 1);
            }
        }
    }
}
