// Stand-in for the PDM server's client API: helpers of its common library.
namespace TFlex.DOCs.Common
{
    public static class ArrayExtensions
    {
        public static bool IsEmpty<T>(this T[] array)
        {
            return array.Length == 0;
        }
    }
}
