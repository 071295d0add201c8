// Replacement for the maker's library (Util.ResourceManagement): the attributes that mark an enum as a
// list of resources of one kind. Each member is looked up in the program's resource table
// (resources.txt beside the exe) under "<Enum>.<Member>".
using System;

namespace Util.ResourceManagement
{
    public enum ResourceKind
    {
        Color,
        Float,
        Image,
        Size,
        String,
        StyledString
    }

    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false, Inherited = false)]
    public abstract class ResourceAttribute : Attribute
    {
        protected ResourceAttribute(ResourceKind kind)
        {
            Kind = kind;
        }

        public ResourceKind Kind { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false, Inherited = false)]
    public sealed class ResourceColorsAttribute : ResourceAttribute
    {
        public ResourceColorsAttribute() : base(ResourceKind.Color) { }
    }

    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false, Inherited = false)]
    public sealed class ResourceFloatsAttribute : ResourceAttribute
    {
        public ResourceFloatsAttribute() : base(ResourceKind.Float) { }
    }

    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false, Inherited = false)]
    public sealed class ResourceImagesAttribute : ResourceAttribute
    {
        public ResourceImagesAttribute() : base(ResourceKind.Image) { }
    }

    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false, Inherited = false)]
    public sealed class ResourceSizesAttribute : ResourceAttribute
    {
        public ResourceSizesAttribute() : base(ResourceKind.Size) { }
    }

    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false, Inherited = false)]
    public sealed class ResourceStringsAttribute : ResourceAttribute
    {
        public ResourceStringsAttribute() : base(ResourceKind.String) { }
    }

    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false, Inherited = false)]
    public sealed class ResourceStyledStringsAttribute : ResourceAttribute
    {
        public ResourceStyledStringsAttribute() : base(ResourceKind.StyledString) { }
    }
}
