/*
 * Draws labelled values as rows of white text over the game on each GUI pass. It does this through
 * a lazily created singleton on a "Displayer" object that is kept across scene loads. Row height
 * and font size both come from the screen height divided by the shared row count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Util.Diagnostics
{
    public class OnGUIDiagnosticDisplay : MonoBehaviour
    {
        static int LabelRowMax = 20;

        public static OnGUIDiagnosticDisplay Instance
        {
            get
            {
                // Unity's null check also catches a destroyed component, so a destroyed display is
                // recreated here.
                if (_instance == null)
                {
                    var displayer = new GameObject("Displayer");
                    _instance = displayer.AddComponent<OnGUIDiagnosticDisplay>();
                    DontDestroyOnLoad(displayer);
                }

                // The style is rebuilt on every access, so a new row count or screen height
                // reaches the font only after Instance is read again.
                _instance._uiStyle = new GUIStyle
                {
                    fontSize = Screen.height / LabelRowMax
                };

                _instance._uiStyle.normal.textColor = Color.white;

                return _instance;
            }
        }


        static OnGUIDiagnosticDisplay _instance = null;

        readonly Dictionary<string, object> displayedData = new Dictionary<string, object>();

        GUIStyle _uiStyle;

        int _x = 10;
        int _y = 10;

        void OnGUI()
        {

            var rowIdx = 0;

            foreach (var kv in displayedData)
            {
                var fontSize = Screen.height / LabelRowMax;
                var height = fontSize;
                var width = Screen.width;
                // With a 1080 pixel screen and 20 rows, each row is 54 pixels high, so the fourth
                // row starts 172 pixels from the top when _y is 10.
                var rect = new Rect(_x, _y + height * rowIdx, width, height);
                var content = new GUIContent(string.Format("{0}: {1}", kv.Key, kv.Value));

                GUI.Label(rect, content, _uiStyle);
                rowIdx++;
            }

        }

        public void SetLabelRowMax(int labelRowCount)
        {
            LabelRowMax = labelRowCount;
        }

        public void AddData(string label, object value)
        {
            displayedData[label] = value;
        }

        public void RemoveData(string label)
        {
            displayedData.Remove(label);
        }

        public void Clear()
        {
            displayedData.Clear();
        }

        public void ResetOffset()
        {
            _x = 10;
            _y = 10;
        }

        public void OffsetInformation(int x, int y)
        {
            _x = x;
            _y = y;
        }

    }


}
