using System;
using ControllerStandIn;
using R4180LkUpdateWzd.Properties;
using Xunit;

namespace R4180LkUpdateWzd.Tests
{
    /// <summary>
    /// The controller stand-in with three units on a free loopback port, the wizard's Port setting
    /// pointed at it.
    /// </summary>
    public sealed class ControllerFixture : IDisposable
    {
        public ControllerFixture()
        {
            Controller = new Controller(0, 3);
            Settings.Default.Port = Controller.Port;
            Settings.Default.ConnectionTimeOut = 5000;
        }

        public Controller Controller { get; }

        public void Dispose()
        {
            Controller.Dispose();
        }
    }

    [CollectionDefinition("controller")]
    public class ControllerCollection : ICollectionFixture<ControllerFixture>
    {
    }
}
