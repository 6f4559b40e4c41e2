/*
 * Tests VMBase through a subclass that counts ParametersLoaded calls. Each Parameters assignment
 * triggers a load, even the same array again or null. IsBusy inverts ViewEnabled. CloseView sets
 * ResultValue before it raises the DialogResult change.
 */
using BCG.WPF.ViewModels.Base;
using Xunit;

namespace BCG.WPF.Tests
{
    public class VMBaseTests
    {
        private class Screen : VMBase
        {
            public int Loads;
            public override void ParametersLoaded() { Loads++; }
        }

        [Fact]
        public void ParametersBusyAndCloseFollowTheirRules()
        {
            var screen = new Screen();
            var parameters = new object[] { 1 };
            screen.Parameters = parameters;
            screen.Parameters = parameters;
            screen.Parameters = null;
            Assert.Equal(3, screen.Loads);

            screen.IsBusy = true;
            Assert.False(screen.ViewEnabled);
            screen.IsBusy = false;
            Assert.True(screen.ViewEnabled);

            object resultWhenClosed = null;
            // The value is read when DialogResult changes, so ResultValue must already be set at
            // that moment.
            screen.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(VMBase.DialogResult))
                    resultWhenClosed = screen.ResultValue;
            };
            screen.CloseView(true, "value");
            Assert.Equal("value", resultWhenClosed);
            Assert.True(screen.DialogResult);
        }
    }
}
