// Stand-in for TextMeshPro's world-space TextMeshPro (TMPro).
namespace TMPro
{
    public class TextMeshPro : TMP_Text
    {
    }
}
