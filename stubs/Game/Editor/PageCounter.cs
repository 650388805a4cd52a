// Stand-in for TABS' PageCounter: an "n / total" counter made of two TextMeshPro labels; the unit
// editor shows the number of equipped props against the clothing limit with it.
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class PageCounter : MonoBehaviour
{
    public TextMeshProUGUI PageNumber;
    public TextMeshProUGUI Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int page, int count)
    {
        PageNumber.text = page.ToString(CultureInfo.InvariantCulture);
        Count.text = count.ToString(CultureInfo.InvariantCulture);
    }
}
