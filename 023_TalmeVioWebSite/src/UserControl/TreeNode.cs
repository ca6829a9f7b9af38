/*
 * A server control that renders itself as an HTML list item: a span holding an optional image and
 * the encoded text, then a nested list with each child node's own rendering. Attributes and
 * Children are created lazily on first access. Render reads the backing fields, so it neither
 * allocates them nor writes empty markup when nothing was set.
 */
using System.Collections.Generic;

using System.Web.UI;

namespace TalmeVio.Web.Site.UserControl
{
    public class TreeNode : Control
    {
        public string Text { get; set; }
        public string Image { get; set; }

        AttributeCollection _attributes;
        public AttributeCollection Attributes
        {
            get
            {
                if (_attributes == null)
                {
                    // Backed by a new StateBag of its own rather than the control's ViewState.
                    _attributes = new AttributeCollection(new StateBag());
                }

                return _attributes;
            }
        }

        List<TreeNode> _children;
        public List<TreeNode> Children
        {
            get
            {
                if (_children == null)
                {
                    _children = new List<TreeNode>();
                }

                return _children;
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.WriteBeginTag("li");

            // Tests the field rather than the property so that rendering never creates an empty
            // collection.
            if (_attributes != null && _attributes.Count > 0)
            {
                Attributes.Render(writer);
            }

            // WriteBeginTag leaves the tag open so the attributes above can be written before it
            // is closed here.
            writer.Write('>');

            writer.WriteFullBeginTag("span");

            if (!string.IsNullOrEmpty(Image))
            {
                writer.Write("<img src=\"" + Image + "\" />");
            }

            writer.WriteEncodedText(Text);

            writer.WriteEndTag("span");

            if (_children != null && _children.Count > 0)
            {
                // Children are rendered straight from the list, not through the Controls
                // collection, each one recursing into its own li and nested ul.
                writer.WriteFullBeginTag("ul");

                foreach (var child in Children)
                {
                    child.RenderControl(writer);
                }

                writer.WriteEndTag("ul");
            }

            writer.WriteEndTag("li");
        }
    }
}
