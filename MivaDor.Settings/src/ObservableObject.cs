/*
 * Base class for types that report property changes through INotifyPropertyChanged. Derived types
 * can notify by the caller's member name, by a property lambda, or through Set, which notifies
 * only when the value changes; every route goes through one internal raiser that SilenceEvents can
 * mute.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using MivaDor.Settings.Annotations;

namespace MivaDor.Settings {
    public abstract class ObservableObject : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// While true, every notification route is suppressed, and changes made in the meantime are
        /// not raised later.
        /// </summary>
        protected bool SilenceEvents { get; set; }

        private void RaisePropertyChangedInternal(String propertyName) {
            if (SilenceEvents) return;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void RaisePropertyChanged([CallerMemberName] String propertyName = null) {
            RaisePropertyChangedInternal(propertyName);
        }
        [NotifyPropertyChangedInvocator]
        protected virtual void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression) {
            // Only a lambda whose body is a property access, such as () => Name, yields a name;
            // fields, method calls or null give null and nothing is raised.
            var propertyName = ((propertyExpression?.Body as MemberExpression)
                         ?.Member as PropertyInfo)?.Name;
            if (String.IsNullOrWhiteSpace(propertyName)) return;
            RaisePropertyChangedInternal(propertyName);
        }

        [NotifyPropertyChangedInvocator]
        protected virtual bool Set<T>(ref T field, T value, [CallerMemberName] String propertyName = null) {
            // Returns false with no event when the values are equal, so callers can skip follow-up
            // work.
            if (Equals(field, value)) return false;
            field = value;
            RaisePropertyChangedInternal(propertyName);
            return true;
        }
    }
}
