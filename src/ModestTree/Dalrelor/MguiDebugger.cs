/*
 * Draws an IMGUI debug overlay from the state of MgInputManager.Instance. On each OnGUI call it
 * draws one-pixel borders around the focused control and the last hovered hit, plus the hit's name
 * and extents. It also fills three screen-wide text columns: raycast hits, the event bubble chain,
 * and drag and focus status. Each column is drawn twice, first in black offset by one pixel as a
 * drop shadow, then in the status color. GuiChange values, used in using blocks, set GUI.color or
 * a skin style and put the earlier value back on dispose. Raycaster text colors are reset at the
 * start of every OnGUI call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ModestTree;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MguiDebugger : MonoBehaviour
    {
        private readonly float SelectButtonSize = 8;

        public bool ShowSelection = true;
        public bool ShowHover = true;
        public bool ShowFocus = true;
        public bool ShowStatus = true;
        public bool ShowRaycastHits = true;
        public bool ShowEventBubbleChain = true;
        public Color DefaultColor = Color.magenta;
        public Color SelectionColor = Color.green;
        public Color FocusColor = Color.yellow;

        /// <summary>
        /// Reused builders: each generator clears its own buffer before writing, so the text
        /// returned reflects only the current call.
        /// </summary>
        private readonly StringBuilder _raycastHitsTextBuffer = new StringBuilder();
        private readonly StringBuilder _eventBubbleChainTextBuffer = new StringBuilder();
        private readonly StringBuilder _statusTextBuffer = new StringBuilder();

        /// <summary>
        /// Scratch list filled by GetComponents in GenerateGameObjectText, cleared before each use.
        /// </summary>
        private readonly List<IMgControlBase> _gameObjectControlsBuffer =
            new List<IMgControlBase>();

        private IMgInputManager InputManager
        {
            get
            {
                return MgInputManager.Instance;
            }
        }

        private GUIStyle _selectButtonStyle;
        private GUIStyle _borderBoxStyle;

        /// <summary>
        /// Rich-text color strings for &lt;color&gt; tags, handed out in order to raycaster modules
        /// as they are first met.
        /// </summary>
        private readonly List<string> _raycasterColorsAvailable =
            new List<string>
            {
                "#ff00ffff",
                "#ffa500ff",
                "#00ffffff",
                "#dfdf00ff",
                "#00ff00ff",
            };

        /// <summary>
        /// Maps a raycaster module to its palette index for the current OnGUI call.
        /// </summary>
        private readonly Dictionary<object, int> _raycasterColorsUsed =
            new Dictionary<object, int>();

        /// <summary>
        /// Running counter taken modulo the palette size, so a sixth raycaster reuses the first
        /// color.
        /// </summary>
        private int _nextRaycasterColor = 0;

        public Color StatusColor
        {
            get { return DefaultColor; }
        }

        public Color RaycastHitsColor
        {
            get { return StatusColor; }
        }

        public Color EventBubbleChainColor
        {
            get { return StatusColor; }
        }

        /// <summary>
        /// Transforms the rect's min and max corners and uses their x and y as pixels, flipping y
        /// because IMGUI's origin is top-left. E.g. position.y 100, size.y 50 on a 1080-high screen
        /// gives y = 1080 - 150 = 930.
        /// </summary>
        public static Rect RectTransformToScreenSpace(RectTransform transform)
        {
            Rect rect = transform.rect;
            Vector3 position = transform.TransformPoint(rect.xMin, rect.yMin, 0);
            Vector3 size =
                transform.TransformPoint(
                    rect.xMax,
                    rect.yMax, 0)
                        - position;
            return
                new Rect(
                    position.x,
                    Screen.height - (position.y + size.y),
                    size.x,
                    size.y);
        }

        /// <summary>
        /// Hits without a RectTransform fall back to a fixed 50 by 50 box at the raycast screen
        /// position, flipped to IMGUI space like the RectTransform path.
        /// </summary>
        public static Rect RaycastResultToScreenSpace(MgRaycastHit hit)
        {
            RectTransform rectTransform = hit.gameObject.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                return RectTransformToScreenSpace(rectTransform);
            }
            else
            {
                return
                    new Rect(
                        hit.RaycastResult.screenPosition.x,
                        Screen.height - (hit.RaycastResult.screenPosition.y + 50),
                        50,
                        50);
            }
        }

        /// <summary>
        /// Drawing order matters: borders come before the text columns, so the columns paint over
        /// them.
        /// </summary>
        void OnGUI()
        {
            if (InputManager == null)
            {
                using (PushGuiColor(Color.red))
                {
                    string msg = "{0}.InputManager is null.".Fmt(this.GetType().Name);
                    var sizeText = CalcTextSize(msg);
                    // The message is centered horizontally, 10 pixels above the bottom edge.
                    // Nothing else is drawn while the manager is missing.
                    var rectText =
                        new Rect(
                            Screen.width * 0.5f - sizeText.x * 0.5f,
                            Screen.height - sizeText.y - 10,
                            sizeText.x, sizeText.y);
                    DrawText(rectText, msg);
                }
                return;
            }

            // Clearing before the text columns makes color assignment restart from the first
            // palette entry on every call, so both passes of a column get matching colors.
            ResetPerFrameData();

            if (ShowFocus)
            {
                using (PushGuiColor(FocusColor))
                {
                    DrawFocus();
                }
            }

            if (ShowSelection)
            {
                using (PushGuiColor(SelectionColor))
                {
                    DrawSelection();
                }
            }

            if (ShowHover)
            {
                using (PushGuiColor(DefaultColor))
                {
                    DrawHover();
                }
            }

            if (ShowStatus)
            {
                using (PushGuiColor(StatusColor))
                {
                    DrawStatus();
                }
            }

            if(ShowEventBubbleChain)
            {
                using (PushGuiColor(EventBubbleChainColor))
                {
                    DrawEventBubbleChain();
                }
            }

            if (ShowRaycastHits)
            {
                using (PushGuiColor(RaycastHitsColor))
                {
                    DrawRaycastHits();
                }
            }
        }

        private void ResetPerFrameData()
        {
            ClearRaycasterColors();
        }

        void DrawBorder(GameObject sourceGo)
        {
            // A null object or one without a RectTransform draws no border.
            var rectTransform = sourceGo?.transform as RectTransform;
            if (rectTransform != null)
            {
                var rect = RectTransformToScreenSpace(rectTransform);
                DrawBorder(rect);
            }
        }

        void DrawFocus()
        {
            GameObject go =
                InputManager.FocusedControl?.gameObject;
            DrawBorder(go);
        }

        void DrawSelection()
        {
            GameObject go = null;
            DrawBorder(go);
        }

        /// <summary>
        /// The name and extents labels sit inside the hit's box at its top-left corner, inset by
        /// PadH. The extents go just below the name, because rectGoName has zero height and
        /// rectName.yMax is the larger of the two.
        /// </summary>
        void DrawHover()
        {
            MgRaycastHit hit =
                GetLastRaycastHit();

            if(hit.IsValid())
            {
                var position = RaycastResultToScreenSpace(hit);
                DrawBorder(position);

                var rectGoName = new Rect(position.position, Vector2.zero);
                const float PadH = 3;

                // Draw hover object name
                var contentName = new GUIContent(hit.gameObject.name);
                Vector2 sizeName = GUI.skin.label.CalcSize(contentName);
                var rectName = new Rect(rectGoName.position, sizeName);
                rectName.x += rectGoName.width;
                rectName.x += PadH;
                DrawLabel(rectName, contentName);

                // Draw dims string
                var contentDims = new GUIContent(MakeUguiDimsString(position));
                Vector2 sizeDims = GUI.skin.label.CalcSize(contentDims);
                var rectDims = new Rect(position.position, sizeDims);
                rectDims.x += PadH;
                rectDims.y = Math.Max(rectGoName.yMax, rectName.yMax);
                DrawLabel(rectDims, contentDims);
            }
        }

        /// <summary>
        /// Converts back to a bottom-left origin and prints "min =&gt; max (size)" for x, then y,
        /// to one decimal. E.g. IMGUI y 930, height 50 on a 1080 screen gives 100 =&gt; 150 (50).
        /// </summary>
        string MakeUguiDimsString(Rect imguiRect)
        {
            var uguiRect =
                new Rect(
                    imguiRect.xMin,
                    Screen.height - imguiRect.yMin - imguiRect.size.y,
                    imguiRect.size.x,
                    imguiRect.size.y);
            return
                "{0:0.#} => {1:0.#} ({2})\n".Fmt(uguiRect.xMin, uguiRect.xMax, uguiRect.size.x)
                    + "{0:0.#} => {1:0.#} ({2})\n".Fmt(uguiRect.yMin, uguiRect.yMax, uguiRect.size.y);
        }

        /// <summary>
        /// Built once, so it keeps the DefaultColor read at that first call.
        /// </summary>
        GUIStyle GetSelectButtonStyle()
        {
            if (_selectButtonStyle == null)
            {
                int pad = 3;
                _selectButtonStyle = new GUIStyle();
                _selectButtonStyle.padding = new RectOffset(pad, pad, pad, pad);
                _selectButtonStyle.normal.background = MakeTexture(8, 8, DefaultColor * 0.7f);
                _selectButtonStyle.hover.background = MakeTexture(8, 8, DefaultColor);
            }
            return _selectButtonStyle;
        }

        /// <summary>
        /// A white background lets the current GUI.color decide the border's color. Zero border and
        /// margin keep the strips at exactly the size given.
        /// </summary>
        GUIStyle GetBorderBoxStyle()
        {
            if (_borderBoxStyle == null)
            {
                // Start with a copy of a default style.
                _borderBoxStyle = new GUIStyle(GUI.skin.box);
                _borderBoxStyle.border = new RectOffset();
                _borderBoxStyle.margin = new RectOffset();
                _borderBoxStyle.normal.background = MakeTexture(8, 8, Color.white);
            }
            return _borderBoxStyle;
        }

        /// <summary>
        /// Fills every pixel with one color, and Apply uploads the pixels so the texture can be
        /// drawn.
        /// </summary>
        Texture2D MakeTexture(int width, int height, Color color)
        {
            Color[] pixels = new Color[width * height];
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = color;
            }
            Texture2D result = new Texture2D(width, height);
            result.SetPixels(pixels);
            result.Apply();
            return result;
        }

        Color GetDropShadowColor()
        {
            return Color.black;
        }

        int GetDropShadowSize()
        {
            return 1;
        }

        /// <summary>
        /// Shifts the rect one pixel right and down, so the shadow shows below and to the right of
        /// the text.
        /// </summary>
        Rect GetDropShadowRect(Rect rect)
        {
            Rect result = rect;
            result.position += Vector2.one * GetDropShadowSize();
            return result;
        }

        Vector2 CalcTextSize(string text)
        {
            var content = new GUIContent(text);
            Vector2 size = GUI.skin.label.CalcSize(content);
            return size;
        }

        void DrawText(Rect rect, string text)
        {
            DrawLabel(rect, new GUIContent(text));
        }

        /// <summary>
        /// Drawn shadow first so the normal label lands on top of it.
        /// </summary>
        void DrawLabel(Rect rect, GUIContent content)
        {
            // Drop shadow.
            using (PushGuiColor(GetDropShadowColor()))
            {
                GUI.Label(GetDropShadowRect(rect), content);
            }

            // Text on top of drop shadow.
            GUI.Label(rect, content);
        }

        void DrawBorder(Rect rect)
        {
            // Draws four strips of width 1 along the inside edges of rect. With the border style
            // pushed, each GUI.Box shows a white texture tinted by the caller's GUI.color.
            using (PushBoxStyle(GetBorderBoxStyle()))
            {
                float width = 1;
                float height = rect.height;
                float widthW = rect.width;
                float x = rect.xMin;
                float y = rect.yMin;
                float xMax = rect.xMax;
                float yMax = rect.yMax;
                var up = new Rect(x, y, widthW, width);
                var down = new Rect(x, yMax - width, widthW, width);
                var left = new Rect(x, y, width, height);
                var right = new Rect(xMax - width, y, width, height);
                GUI.Box(up, string.Empty);
                GUI.Box(down, string.Empty);
                GUI.Box(left, string.Empty);
                GUI.Box(right, string.Empty);
            }
        }

        void DrawBorder(Rect rect, Color color)
        {
            using (PushGuiColor(color))
            {
                DrawBorder(rect);
            }
        }

        /// <summary>
        /// Colors are keyed by RaycastResult.module. Modules met in the order A, B, A get indices
        /// 0, 1, 0.
        /// </summary>
        string GetRaycasterColorHex(MgRaycastHit hit)
        {
            var raycaster = hit.RaycastResult.module;
            int colorIndex;
            if(!_raycasterColorsUsed.TryGetValue(raycaster, out colorIndex))
            {
                colorIndex = _nextRaycasterColor++ % _raycasterColorsAvailable.Count;
                _raycasterColorsUsed[raycaster] = colorIndex;
            }
            var hex = _raycasterColorsAvailable[colorIndex];
            return hex;
        }

        void ClearRaycasterColors()
        {
            _nextRaycasterColor = 0;
            _raycasterColorsUsed.Clear();
        }

        void GenerateDragStatusText(
            StringBuilder sb,
            bool forDropShadow)
        {
            // The cast requires the instance to be the concrete MgInputManager; any other
            // IMgInputManager throws InvalidCastException here.
            var statusText =
                ((MgInputManager)InputManager).GenerateDragStatusText();
            sb.Append(statusText);
        }

        void GenerateFocusChainText(StringBuilder sb, bool forDropShadow)
        {
            IReadOnlyList<IMgControlBase> focusedControls =
                InputManager.GetFocusedControls();

            // Writes one indented "name--Type" line per focused control, or a single empty marker.
            if (focusedControls.Any())
            {
                sb.AppendLine("Focus Chain");
                foreach (var control in focusedControls)
                {
                    sb.AppendLine("  {0}--{1}".Fmt(control.name, control.GetType().Name));
                }
            }
            else
            {
                sb.AppendLine("Focus Chain: Empty");
            }
        }

        void GenerateGameObjectText(
            StringBuilder sb,
            GameObject go,
            bool forDropShadow,
            int indent,
            string textColorHex)
        {
            // Indents by two spaces per level, so the indent of 2 used by callers gives four
            // spaces.
            sb.Append(' ', indent * 2);
            // Color tags are written only in the main pass; the shadow pass writes plain text.
            if(!forDropShadow)
            {
                sb.Append("<color={0}>".Fmt(textColorHex));
            }
            if (go != null)
            {
                sb.Append(go.name ?? "");
                var controls = _gameObjectControlsBuffer;
                controls.Clear();
                go.GetComponents(controls);
                // Expects go.TryGetControl() to return the first IMgControlBase component; every
                // such component is then listed as "--TypeName" after the name.
                Assert.That(go.TryGetControl() == controls.FirstOrDefault());
                foreach (var control in controls)
                {
                    sb.Append("--" + control.GetType().Name);
                }
            }
            else
            {
                sb.Append("\"null\"");
            }
            if (!forDropShadow)
            {
                sb.Append("</color>");
            }
            sb.Append("\n");
        }

        string GenerateEventBubbleChainText(
            EventBubbleChain eventBubbleChain,
            bool forDropShadow)
        {
            var sb = _eventBubbleChainTextBuffer;
            sb.Clear();
            sb.AppendLine("Event Bubble Chain");
            const int Indent = 2;
            // Each target is colored by the raycaster module of the hit that produced it, so the
            // entries can be matched to the same modules in the raycast hits column.
            foreach (var eventTarget in eventBubbleChain)
            {
                var hit = eventTarget.Hit;
                string textColorHex = GetRaycasterColorHex(hit);
                GenerateGameObjectText(sb, eventTarget.gameObject, forDropShadow, Indent, textColorHex);
            }
            return sb.ToString();
        }

        string GenerateRaycastHitsText(
            IEnumerable<MgRaycastHit> raycastHits,
            bool forDropShadow)
        {
            var sb = _raycastHitsTextBuffer;
            sb.Clear();
            sb.AppendLine("Raycast Hits");
            const int Indent = 2;
            foreach (var hit in raycastHits)
            {
                string textColorHex = GetRaycasterColorHex(hit);
                GenerateGameObjectText(sb, hit.gameObject, forDropShadow, Indent, textColorHex);
            }
            return sb.ToString();
        }

        string GenerateStatusText(
            MgRaycastHit hit,
            bool forDropShadow)            
        {
            var sb = _statusTextBuffer;

            // AppendLine("\n") writes two line breaks, leaving a blank line after the drag status
            // and after the focus chain.
            sb.Clear();
            GenerateDragStatusText(sb, forDropShadow);
            sb.AppendLine("\n");
            GenerateFocusChainText(sb, forDropShadow);
            sb.AppendLine("\n");
            return sb.ToString();
        }

        void DrawStatus()
        {
            var hit = GetLastRaycastHit();
            // Shadow pass first, main pass second, so the colored text covers the black copy.
            DrawStatus(hit, true);
            DrawStatus(hit, false);
        }

        void DrawStatus(MgRaycastHit hit, bool forDropShadow)
        {
            string msg = GenerateStatusText(hit, forDropShadow);
            using (PushLabelStyle(GetStatusLabelStyle()))
            {
                Rect rect = GetBlockRect(DisplayBlock.Status, forDropShadow);
                Color color = GetStatusColor(forDropShadow);
                using (PushGuiColor(color))
                {
                    DrawMessageBlock(rect, msg);
                }
            }
        }

        void DrawEventBubbleChain()
        {
            var eventBubbleChain = GetEventBubbleChain();
            DrawEventBubbleChain(eventBubbleChain, true);
            DrawEventBubbleChain(eventBubbleChain, false);
        }

        void DrawEventBubbleChain(EventBubbleChain eventBubbleChain, bool forDropShadow)
        {
            string msg = GenerateEventBubbleChainText(eventBubbleChain, forDropShadow);
            GUIStyle style = GetStatusLabelStyle();
            using (PushLabelStyle(style))
            {
                Rect rect = GetBlockRect(DisplayBlock.EventBubbleChain, forDropShadow);
                Color color = GetStatusColor(forDropShadow);
                using (PushGuiColor(color))
                {
                    DrawMessageBlock(rect, msg);
                }
            }
        }

        void DrawRaycastHits()
        {
            IEnumerable<MgRaycastHit> raycastHits = GetAllRaycastHits();
            DrawRaycastHits(raycastHits, true);
            DrawRaycastHits(raycastHits, false);
        }

        void DrawRaycastHits(
            IEnumerable<MgRaycastHit> allRaycastHits,
            bool forDropShadow)
        {
            string msg = GenerateRaycastHitsText(allRaycastHits, forDropShadow);
            var style = GetStatusLabelStyle();
            using (PushLabelStyle(style))
            {
                Rect rect = GetBlockRect(DisplayBlock.AllRaycastHits, forDropShadow);
                Color color = GetStatusColor(forDropShadow);
                using (PushGuiColor(color))
                {
                    DrawMessageBlock(rect, msg);
                }
            }
        }

        Color GetStatusColor(bool forDropShadow)
        {
            return forDropShadow ? GetDropShadowColor() : StatusColor;
        }

        GUIStyle _statusLabelStyle;

        GUIStyle GetStatusLabelStyle()
        {
            if (_statusLabelStyle == null)
            {
                // Rich text is enabled so the <color> tags from the generators render instead of
                // showing literally.
                _statusLabelStyle = new GUIStyle(GUI.skin.label);
                _statusLabelStyle.richText = true;
            }
            return _statusLabelStyle;
        }

        enum DisplayBlock
        {
            Status = 0,
            AllRaycastHits = 1,
            EventBubbleChain = 2,
        }

        Rect GetBlockRect(DisplayBlock whichBlock, bool forDropShadow)
        {
            Rect rect = GetBlockRectCore(whichBlock);
            return forDropShadow ? GetDropShadowRect(rect) : rect;
        }

        /// <summary>
        /// Splits the screen into three full-height columns of Screen.width / 3 each, using integer
        /// division. At 1920 wide each is 640: raycast hits at 0-640, the bubble chain at 640-1280
        /// and status at 1280-1920.
        /// </summary>
        Rect GetBlockRectCore(DisplayBlock whichBlock)
        {
            int yMin = 0;
            int height = Screen.height;
            int width = Screen.width / 3;
            int xMin1 = 0;
            var rect1 = new Rect(xMin1, yMin, width, height);
            var xMin2 = rect1.xMax;
            var rect2 = new Rect(xMin2, yMin, width, height);
            var xMin3 = rect2.xMax;
            var rect3 = new Rect(xMin3, yMin, width, height);
            switch (whichBlock)
            {
                case DisplayBlock.Status: return rect3;
                case DisplayBlock.AllRaycastHits: return rect1;
                case DisplayBlock.EventBubbleChain: return rect2;
                default: throw new ArgumentException("whichBlock");
            }
        }

        string MakeMessageBlock(IEnumerable<string> messages)
        {
            string eol = "\n";
            return string.Join(eol, messages.ToArray());
        }

        void DrawMessageBlock(Rect rect, string messageBlock)
        {
            // Empty or whitespace text opens no layout area.
            if (string.IsNullOrWhiteSpace(messageBlock))
            {
                return;
            }

            // The layout area keeps the label inside the column rect, wrapping within its width if
            // the style allows.
            GUILayout.BeginArea(rect);
            {
                GUILayout.Label(messageBlock);
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// Each push records only the value it replaces, and Dispose restores only the fields that
        /// were recorded, so a default GuiChange changes nothing when disposed. Nested using blocks
        /// undo in reverse order.
        /// </summary>
        struct GuiChange : IDisposable
        {
            GUIStyle _prevBox;
            GUIStyle _prevButton;
            GUIStyle _prevLabel;
            /// <summary>
            /// Nullable, so a push that did not touch the color leaves GUI.color alone on dispose.
            /// </summary>
            Color? _prevColor;

            public static GuiChange PushColor(Color newValue)
            {
                var result = default(GuiChange);
                result._prevColor = GUI.color;
                GUI.color = newValue;
                return result;
            }

            public static GuiChange PushBox(GUIStyle newValue)
            {
                Assert.IsNotNull(newValue);
                var result = default(GuiChange);
                result._prevBox = GUI.skin.box;
                GUI.skin.box = newValue;
                return result;
            }

            public static GuiChange PushButton(GUIStyle newValue)
            {
                Assert.IsNotNull(newValue);
                var result = default(GuiChange);
                result._prevButton = GUI.skin.button;
                GUI.skin.button = newValue;
                return result;
            }

            public static GuiChange PushLabel(GUIStyle newValue)
            {
                Assert.IsNotNull(newValue);
                var result = default(GuiChange);
                result._prevLabel = GUI.skin.label;
                GUI.skin.label = newValue;
                return result;
            }

            public void Dispose()
            {
                if (_prevColor != null)
                {
                    GUI.color = _prevColor.Value;
                }
                if (_prevBox != null)
                {
                    GUI.skin.box = _prevBox;
                }
                if (_prevButton != null)
                {
                    GUI.skin.button = _prevButton;
                }
                if (_prevLabel != null)
                {
                    GUI.skin.label = _prevLabel;
                }
            }
        }

        int GetDeviceId()
        {
            // The same device id is passed to all three input manager queries below.
            return -1;
        }

        MgRaycastHit GetLastRaycastHit()
        {
            return InputManager.GetLastRaycastResult(GetDeviceId());
        }

        IEnumerable<MgRaycastHit> GetAllRaycastHits()
        {
            return InputManager.GetAllRaycastHits(GetDeviceId());
        }

        EventBubbleChain GetEventBubbleChain()
        {
            return InputManager.GetEventBubbleChain(GetDeviceId());
        }

        // Convenience methods.

        GuiChange PushGuiColor(Color newValue)
        {
            return GuiChange.PushColor(newValue);
        }

        GuiChange PushBoxStyle(GUIStyle newValue)
        {
            return GuiChange.PushBox(newValue);
        }

        GuiChange PushButtonStyle(GUIStyle newValue)
        {
            return GuiChange.PushButton(newValue);
        }

        GuiChange PushLabelStyle(GUIStyle newValue)
        {
            return GuiChange.PushLabel(newValue);
        }
    }
}
