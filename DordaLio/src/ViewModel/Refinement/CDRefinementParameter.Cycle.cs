using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace DordaLio.ViewModel.Refinement
{
    /// <summary>
    /// Change notification by name for the parameter classes, and the damping of a
    /// least-squares shift.
    /// </summary>
    public partial class CDRefinementParameter : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for a property whose value the weaver does not see change.
        /// </summary>
        protected void FirePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises PropertyChanged for the property an expression names, as in x => x.IsLeaf; a
        /// boxed value-type property is named through its conversion.
        /// </summary>
        protected void NotifyInheritedPropertyChanged<T>(Expression<Func<T, object>> property)
        {
            Expression body = property.Body is UnaryExpression conversion ? conversion.Operand : property.Body;
            FirePropertyChanged(((MemberExpression)body).Member.Name);
        }

        /// <summary>
        /// The shift applied to the value once the parameter's Damping has acted on the shift
        /// the least-squares step found: shift × (1 − Damping), so kNoDamping applies it whole
        /// and kStrongestDamping holds the value; a Damping outside [0, 1] counts as its bound.
        /// </summary>
        public double CalculateDampedShift(double shift)
        {
            return shift * (1 - Math.Min(Math.Max(Damping, kNoDamping), kStrongestDamping));
        }
    }
}
