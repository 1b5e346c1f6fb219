/*
 * Test sites numbered 1 through 8; Site1 is 1 and the rest count up.
 */
namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// 测试站点，1-N
    /// </summary>
    public enum Site
    {
        Site1 = 1,
        Site2,
        Site3,
        Site4,
        Site5,
        Site6,
        Site7,
        Site8
    }
}
