/*
 * Holds the ServiceStub and ReaderStub that every class in the stubs collection shares. xUnit
 * builds this fixture once for the collection, the constructor starts both, and Dispose closes all
 * SDK devices before stopping them. Test parallelization is off for the assembly, so tests never
 * run at the same time.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    // Starts the stand-ins once for every test class in the "stubs" collection.
    [CollectionDefinition("stubs")]
    public class StubFixture : ICollectionFixture<StubFixture>, IDisposable
    {
        public const string ServiceHost = "http://127.0.0.1:5002";
        public const string ReaderAddress = "127.0.0.1:5001";
        public static readonly string[] Users = { "user-token-1" };
        public static readonly string[] Card = { "%B4111111111111111^TEST/CARD^2912101000000000?", ";4111111111111111=29121010000000000?", "" };

        /// <summary>
        /// The service listens at ServiceHost with a trailing slash added and accepts only the
        /// tokens in Users.
        /// </summary>
        private readonly Stubs.ServiceStub service = new Stubs.ServiceStub(ServiceHost + "/", Users);
        public readonly Stubs.ReaderStub Reader = new Stubs.ReaderStub(ReaderAddress, Card);

        public StubFixture()
        {
            service.Start();
            Reader.Start();
        }

        public void Dispose()
        {
            IDTechSDK.Profile.closeAllDevices();
            service.Stop();
            Reader.Stop();
        }
    }
}
