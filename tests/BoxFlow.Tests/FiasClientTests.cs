/*
 * Tests the address client against an in-process stub handler: a search should return only a
 * house, and its object id should resolve to the stub's stored GUID. An unknown id must throw.
 */
using BoxFlow.Core.Fias;
using BoxFlow.Stubs;

namespace BoxFlow.Tests;

public class FiasClientTests
{
    private readonly FiasClient _fias = new(new HttpClient(new FiasStub()));

    [Fact]
    public async Task SearchFindsHousesNotStreetsAndGivesTheirGuid()
    {
        var found = await _fias.SearchAsync("Москва Варшавское", default);

        var house = Assert.Single(found);
        Assert.Equal(FiasStub.Addresses[1].Guid, await _fias.GetGuidAsync(house.ObjectId));
    }

    [Fact]
    public async Task UnknownObjectIsFiasException()
    {
        await Assert.ThrowsAsync<FiasException>(() => _fias.GetGuidAsync(1));
    }
}
