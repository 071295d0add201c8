// Replacement for the maker's library (Util.ResourceManagement): the enum extensions that turn a
// [Resource*] enum member into its value from the resource table (ResourceRegistry). Images are blank
// placeholders of the size the table gives.
using System;
using System.Drawing;
using MonoMac.AppKit;
using MonoMac.CoreGraphics;

namespace Util.ResourceManagement
{
    public static class ResourceExtensions
    {
        static void Require(Enum resource, params ResourceKind[] kinds)
        {
            if (resource == null)
                throw new ArgumentNullException("resource");
            Type type = resource.GetType();
            var attribute = (ResourceAttribute)Attribute.GetCustomAttribute(type, typeof(ResourceAttribute));
            if (attribute == null)
                throw new InvalidOperationException(type.Name + " is not a resource enum (no [Resource*] attribute)");
            if (Array.IndexOf(kinds, attribute.Kind) < 0)
                throw new InvalidOperationException(string.Format("{0}.{1} is a {2} resource, not a {3}", type.Name, resource, attribute.Kind, string.Join(" or ", kinds)));
        }

        public static string AsString(this Enum resource)
        {
            Require(resource, ResourceKind.String, ResourceKind.StyledString);
            var attribute = (ResourceAttribute)Attribute.GetCustomAttribute(resource.GetType(), typeof(ResourceAttribute));
            return attribute.Kind == ResourceKind.StyledString
                ? ResourceRegistry.GetStyledString(resource).Text
                : ResourceRegistry.GetString(resource);
        }

        public static float AsFloat(this Enum resource)
        {
            Require(resource, ResourceKind.Float);
            return ResourceRegistry.GetFloat(resource);
        }

        public static SizeF AsSizeF(this Enum resource)
        {
            Require(resource, ResourceKind.Size, ResourceKind.Image);
            return ResourceRegistry.GetSize(resource);
        }

        public static NSColor AsNSColor(this Enum resource)
        {
            Require(resource, ResourceKind.Color);
            float[] c = ResourceRegistry.GetColor(resource);
            return NSColor.FromCalibratedRgba(c[0], c[1], c[2], c[3]);
        }

        public static CGColor AsCGColor(this Enum resource)
        {
            Require(resource, ResourceKind.Color);
            float[] c = ResourceRegistry.GetColor(resource);
            return new CGColor(c[0], c[1], c[2], c[3]);
        }

        public static NSImage AsNSImage(this Enum resource)
        {
            Require(resource, ResourceKind.Image);
            return new NSImage(ResourceRegistry.GetSize(resource));
        }

        public static NSAttributedString AsNSAttributedString(this Enum resource)
        {
            Require(resource, ResourceKind.StyledString);
            var styled = ResourceRegistry.GetStyledString(resource);
            var attributes = new NSStringAttributes
            {
                Font = styled.Bold ? NSFont.BoldSystemFontOfSize(styled.FontSize) : NSFont.SystemFontOfSize(styled.FontSize)
            };
            if (styled.Color != null)
                attributes.ForegroundColor = NSColor.FromCalibratedRgba(styled.Color[0], styled.Color[1], styled.Color[2], styled.Color[3]);
            return new NSAttributedString(styled.Text, attributes);
        }
    }
}
