// Stand-in for TextMeshPro as the game's IL2CPP build exposes it (Il2CppTMPro): text labels and
// input fields holding their text, focus, caret and selection.
namespace Il2CppTMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text { get; set; } = "";
        public bool isFocused { get; set; }
        public int caretPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        public TMP_Text textComponent { get; set; }

        public void ActivateInputField() { isFocused = true; }
    }
}
