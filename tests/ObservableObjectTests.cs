/*
 * Checks ObservableObject through a small subclass: Set stores a value and raises PropertyChanged
 * with its name only when the value differs, RaisePropertyChanged with a lambda raises only for a
 * property access, and SilenceEvents lets Set store without raising. Listen collects the raised
 * names in order for the asserts.
 */
using System.Collections.Generic;
using MivaDor.Settings;
using Xunit;

namespace MivaDor.Tests {
    public class ObservableObjectTests {
        class Sample : ObservableObject {
            string name;
            public string Name { get { return name; } set { Set(ref name, value); } }
            /// <summary>
            /// Passes the name explicitly so that the bool returned by Set can be asserted.
            /// </summary>
            public bool SetName(string value) => Set(ref name, value, nameof(Name));
            public void RaiseName() => RaisePropertyChanged(() => Name);
            /// <summary>
            /// A method call rather than a property access, so no event is expected from it.
            /// </summary>
            public void RaiseMethodCall() => RaisePropertyChanged(() => ToString());
            public bool Silent { set { SilenceEvents = value; } }
        }

        static List<string> Listen(Sample sample) {
            var raised = new List<string>();
            sample.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            return raised;
        }

        [Fact]
        public void SetStoresANewValueAndRaisesItsNameButNotForAnEqualOne() {
            var sample = new Sample();
            var raised = Listen(sample);
            sample.Name = "a";
            Assert.Equal("a", sample.Name);
            Assert.Equal(new[] { "Name" }, raised);
            // With an equal value Set returns false, and the earlier event stays the only one.
            Assert.False(sample.SetName("a"));
            Assert.Single(raised);
        }

        [Fact]
        public void RaisePropertyChangedByExpressionRaisesPropertiesOnly() {
            var sample = new Sample();
            var raised = Listen(sample);
            sample.RaiseName();
            sample.RaiseMethodCall();
            Assert.Equal(new[] { "Name" }, raised);
        }

        [Fact]
        public void SilencedSetStoresWithoutRaising() {
            var sample = new Sample { Silent = true };
            var raised = Listen(sample);
            Assert.True(sample.SetName("b"));
            Assert.Equal("b", sample.Name);
            Assert.Empty(raised);
        }
    }
}
