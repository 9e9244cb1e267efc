// Stand-in for TextMeshPro's TextMeshProUGUI (TMPro).
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
