/*
 * Checks TormeraProducts.getViewType: old enum values map to their new equivalents, -1 and 999
 * become TormeraOne, a current value is kept, and 5000 becomes UNKNOWN.
 */
using ManagedInterfaces;
using Xunit;

public class ManagedInterfacesTests
{
    [Fact]
    public void GetViewTypeMapsOldValuesAndKeepsNewOnes()
    {
        Assert.Equal(TormeraViewType.Radio, TormeraProducts.getViewType((int)OLD_TormeraViewType.Radio));
        Assert.Equal(TormeraViewType.TormeraMusicEdition, TormeraProducts.getViewType((int)OLD_TormeraViewType.TormeraMusictube));
        Assert.Equal(TormeraViewType.TormeraOne, TormeraProducts.getViewType(-1));
        Assert.Equal(TormeraViewType.TormeraOne, TormeraProducts.getViewType(999));
        Assert.Equal(TormeraViewType.TormeraFreeware, TormeraProducts.getViewType((int)TormeraViewType.TormeraFreeware));
        Assert.Equal(TormeraViewType.UNKNOWN, TormeraProducts.getViewType(5000));
    }
}
