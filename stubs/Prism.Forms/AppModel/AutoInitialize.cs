// Stands in for Prism.Forms: IAutoInitialize and AutoInitializeAttribute.
using System;

namespace Prism.AppModel
{
    // View models marked with this get their properties filled from the navigation parameters on arrival.
    public interface IAutoInitialize
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class AutoInitializeAttribute : Attribute
    {
        public AutoInitializeAttribute(string name) : this(name, false)
        {
        }

        public AutoInitializeAttribute(string name, bool isRequired)
        {
            Name = name;
            IsRequired = isRequired;
        }

        public string Name { get; }

        public bool IsRequired { get; }
    }
}
