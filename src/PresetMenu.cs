/*
 * Builds and drives a dropdown of fixed multiplier presets. A header button toggles a scrolling
 * popup list, and a transparent full-canvas layer behind the popup closes it when clicked.
 * Choosing an option passes its value to the supplied callback and closes the list. Update must
 * run every frame: it refreshes the caption, greys out presets above the maximum, places the popup
 * under or above the header, and closes it on Escape. Blocking tells callers the menu still owns
 * input, including the closing frame and the frame after.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace QuavaVex.HoneyIShrunkTheFactory
{
    sealed class PresetMenu
    {
        /// <summary>
        /// 22 presets. The content height follows from this count: 22 rows × 24 = 528 units, of
        /// which the 192-unit viewport shows 8.
        /// </summary>
        internal static readonly int[] Values = new[]
            { 1, 5, 10, 15, 20, 30, 40, 50, 60, 70, 80, 90, 100, 200, 300, 400, 500, 600, 700, 800, 900, 1000 };
        readonly float width;
        readonly RectTransform header, popup;
        readonly GameObject dismiss;
        readonly Text caption;
        readonly Button[] choices = new Button[Values.Length];
        readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// lastMaximum starts at -1, so the first Update always applies interactability.
        /// closedThrough is the last frame number for which Blocking stays true after a close.
        /// </summary>
        int lastMaximum = -1, closedThrough = -1;

        internal bool Blocking { get { return popup.gameObject.activeSelf || Time.frameCount <= closedThrough; } }

        internal PresetMenu(RectTransform panel, Transform canvas, Font font, NativeSkin skin, Action<int> choose)
        {
            // The header and popup are 80 units narrower than the panel, giving 40 units each
            // side, which matches the header's x of 40.
            width = panel.rect.width - 80f;
            header = Rect(panel, "Multiplier presets", width, 30f);
            header.anchoredPosition = new Vector2(40f, -206f);
            Button button = header.gameObject.AddComponent<Button>();
            button.targetGraphic = Face(header);
            skin.Input((Image)button.targetGraphic);
            caption = Label(header, font, "Preset: 1x");
            caption.rectTransform.sizeDelta = new Vector2(width - 40f, 30f);
            skin.Arrow(header, font);
            button.onClick.AddListener(() => { if (popup.gameObject.activeSelf) Close(); else Open(); });

            // The dismiss layer and popup hang off the canvas, not the panel. This lets them be
            // positioned in canvas space and lets the dismiss layer stretch over the whole canvas.
            RectTransform dismissRect = Rect(canvas, "Dismiss multiplier presets", 0f, 0f);
            dismissRect.anchorMin = Vector2.zero;
            dismissRect.anchorMax = Vector2.one;
            dismissRect.offsetMin = Vector2.zero;
            dismissRect.offsetMax = Vector2.zero;
            Image dismissGraphic = dismissRect.gameObject.AddComponent<Image>();
            // A clear colour keeps the layer invisible while still giving its button a graphic to
            // catch clicks.
            dismissGraphic.color = Color.clear;
            Button dismissButton = dismissRect.gameObject.AddComponent<Button>();
            dismissButton.targetGraphic = dismissGraphic;
            dismissButton.onClick.AddListener(Close);
            dismiss = dismissRect.gameObject;
            dismiss.SetActive(false);

            popup = Rect(canvas, "Multiplier preset list", width, 194f);
            skin.Popup(Face(popup));
            // The viewport is inset 1 unit, and RectMask2D clips the option rows to it.
            RectTransform viewport = Rect(popup, "Viewport", width - 12f, 192f);
            viewport.anchoredPosition = new Vector2(1f, -1f);
            viewport.gameObject.AddComponent<RectMask2D>();
            RectTransform content = Rect(viewport, "Options", width - 12f, Values.Length * 24);
            ScrollRect scroller = popup.gameObject.AddComponent<ScrollRect>();
            scroller.viewport = viewport;
            scroller.content = content;
            scroller.horizontal = false;
            scroller.vertical = true;
            scroller.movementType = ScrollRect.MovementType.Clamped;
            scroller.scrollSensitivity = 24f;
            RectTransform track = Rect(popup, "Scrollbar", 8f, 192f);
            track.anchoredPosition = new Vector2(width - 9f, -1f);
            Face(track);
            RectTransform handle = Rect(track, "Handle", 8f, 30f);
            Image handleImage = Face(handle);
            handleImage.color = new Color(0.44f, 0.76f, 0.83f, 1f);
            Scrollbar scrollbar = track.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImage;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scroller.verticalScrollbar = scrollbar;
            skin.Scrollbar(scrollbar);

            for (int slot = 0; slot < Values.Length; slot++)
            {
                // Copying into value gives each listener its own number. The for loop's slot is a
                // single shared variable, so a listener capturing it would read the index after
                // the loop ends.
                int value = Values[slot];
                RectTransform option = Rect(content, value + "x", width - 12f, 24f);
                // Rows stack downward from the content's top-left, 24 units apart.
                option.anchoredPosition = new Vector2(0f, -slot * 24);
                Button optionButton = option.gameObject.AddComponent<Button>();
                optionButton.targetGraphic = Face(option);
                skin.Option(optionButton);
                Label(option, font, value + "x");
                optionButton.onClick.AddListener(() => { choose(value); Close(); });
                choices[slot] = optionButton;
            }
            popup.gameObject.SetActive(false);
        }

        internal void Update(float scale, int maximum, string amount)
        {
            caption.text = "Preset: " + amount + "x";
            // Interactability and text colour are rewritten only when the maximum changes, not
            // every frame.
            if (lastMaximum != maximum)
            {
                lastMaximum = maximum;
                for (int slot = 0; slot < choices.Length; slot++)
                {
                    choices[slot].interactable = Values[slot] <= maximum;
                    // Label gives each option exactly one Text child.
                    choices[slot].GetComponentInChildren<Text>().color = Values[slot] <= maximum ? Color.white : Color.gray;
                }
            }
            if (!popup.gameObject.activeSelf) return;
            header.GetWorldCorners(corners);
            // corners[0] is the header's bottom-left, read here as screen pixels. Dividing by
            // scale converts it to canvas units. Subtracting from Screen.height measures from the
            // top, and 3 adds a gap.
            float x = corners[0].x / scale, y = (Screen.height - corners[0].y) / scale + 3f;
            // If the 194-unit popup would run past the bottom, it goes above the header instead:
            // 197 is the popup height plus the gap. Example at scale 1 with Screen.height 1080 and
            // the header's bottom at 100: y = 983, and 983 + 194 > 1080, so it flips.
            if (y + 194f > Screen.height / scale) y = (Screen.height - corners[1].y) / scale - 197f;
            // Clamping keeps the whole popup on screen. y is negated because the anchors are
            // top-left, where downward is negative.
            popup.anchoredPosition = new Vector2(
                Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width / scale - width)),
                -Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height / scale - 194f)));
            if (Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        void Open()
        {
            dismiss.SetActive(true);
            // Moving dismiss and then popup to the end of the canvas children draws the popup
            // above the dismiss layer and both above everything else. Only clicks outside the
            // popup reach dismiss.
            dismiss.transform.SetAsLastSibling();
            popup.gameObject.SetActive(true);
            popup.SetAsLastSibling();
        }

        internal void Close()
        {
            // Only a close that actually hides the popup extends Blocking through the next frame.
            // Closing an already closed menu leaves closedThrough unchanged.
            if (popup.gameObject.activeSelf) closedThrough = Time.frameCount + 1;
            popup.gameObject.SetActive(false);
            dismiss.SetActive(false);
        }

        static RectTransform Rect(Transform parent, string name, float width, float height)
        {
            GameObject part = new GameObject(name, typeof(RectTransform));
            part.transform.SetParent(parent, false);
            RectTransform rect = part.GetComponent<RectTransform>();
            // Top-left anchors and pivot make anchoredPosition an offset from the parent's
            // top-left corner, with negative y going down.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        static Image Face(RectTransform rect)
        {
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = new Color(0.10f, 0.21f, 0.26f, 1f);
            return image;
        }

        static Text Label(RectTransform parent, Font font, string text)
        {
            RectTransform rect = Rect(parent, "Caption", parent.sizeDelta.x - 20f, parent.sizeDelta.y);
            rect.anchoredPosition = new Vector2(8f, 0f);
            Text label = rect.gameObject.AddComponent<Text>();
            label.font = font;
            label.fontSize = 14;
            label.text = text;
            label.color = Color.white;
            label.alignment = TextAnchor.MiddleLeft;
            // Turning off raycastTarget lets clicks on the text reach the button behind it.
            label.raycastTarget = false;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }
    }
}
