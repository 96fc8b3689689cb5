// Stand-in for the outside packages ParStore.Contracts and ParStore.Api: the parameter store access that the
// library registers; nothing of it is called.
namespace ParStore.Contracts
{
    public class ParStoreClientServiceAccess
    {
    }
}

namespace ParStore.Api
{
    using ParStore.Contracts;

    public static class StoreAccessFactory
    {
        public static ParStoreClientServiceAccess CreateAccessForFapiClient() => new ParStoreClientServiceAccess();
    }
}
