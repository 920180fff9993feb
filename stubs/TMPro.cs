// Stand-in for TextMeshPro (TMPro): its text graphic and input field, as plain as uGUI's.
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : Graphic
    {
        public string text { get; set; }
    }

    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = string.Empty;

        public Graphic placeholder { get; set; }

        public bool isFocused { get; private set; }

        public void ActivateInputField()
        {
            isFocused = true;
        }
    }
}
