// Stand-in for DOTween (DG.Tweening), which the scripts import but never call: the namespace and its class, empty.
namespace DG.Tweening
{
    /// <summary>
    /// Empty, unlike DOTween's class.
    /// </summary>
    public static class DOTween
    {
    }
}
