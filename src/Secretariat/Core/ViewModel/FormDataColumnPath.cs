/*
 * Models a column as a chain of traits, with each node holding one Trait and links to the nodes
 * before and after it. First and Last walk the links recursively to the ends of the chain.
 * ParentIcon and ParentColor fall back to the nearest earlier node that has a value. TraitPath
 * joins trait ids from this node forward with "|", and the static helpers build and split strings
 * in the same form.
 */
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class FormDataColumnPath
    {
        private FormDataColumnPath _next;
        private FormDataColumnPath _previous;

        public FormDataColumnPath(Trait trait, FormDataColumnPath previous = null, FormDataColumnPath next = null)
        {
            // Previous is assigned first so that the Next setter can compare against it; passing
            // the same non-null node as both previous and next throws.
            Previous = previous;
            Trait = trait;
            Next = next;
        }

        public FormDataColumnPath Next
        {
            get => _next;

            set
            {
                // Only a link to this node or to the current Previous is rejected, and null is
                // allowed so a link can be cleared.
                if (value != null && (ReferenceEquals(value, this) || ReferenceEquals(value, Previous)))
                {
                    throw new System.InvalidOperationException("Invalid next value");
                }


                _next = value;
            }
        }

        public FormDataColumnPath Previous
        {
            get => _previous;

            set
            {
                if (value != null && (ReferenceEquals(value, this) || ReferenceEquals(value, Next)))
                {
                    throw new System.InvalidOperationException("Invalid previous value");
                }


                _previous = value;
            }
        }

        public Trait Trait { get; }

        public FormDataColumnPath First => Previous != null ? Previous.First : this;

        private AppIcon? _parentIcon;
        public AppIcon? ParentIcon
        {
            // The node's own icon wins; otherwise it is inherited from earlier nodes, and it stays
            // null if no node up to the head sets one.
            get => _parentIcon ?? Previous?.ParentIcon;
            set => _parentIcon = value;
        }

        private string _parentColor;
        public string ParentColor
        {
            get => _parentColor ?? Previous?.ParentColor;
            set => _parentColor = value;
        }

        public FormDataColumnPath Last => Next != null ? Next.Last : this;

        private string _traitPath;
        protected const string TraitPathSeparator = "|";

        public string TraitPath
        {
            // Cached on first read, so later changes to Next do not change it; for ids a→b→c it is
            // "a|b|c" from the head and "b|c" from the second node.
            get { return _traitPath ?? (_traitPath = GetTraitPath()); }
        }

        private string GetTraitPath()
        {
            var curr = this;
            var sb = new System.Text.StringBuilder();
            while (curr != null)
            {
                if (sb.Length != 0)
                {
                    sb.Append(TraitPathSeparator);
                }

                sb.Append(curr.Trait.Id);
                curr = curr.Next;
            }

            return sb.ToString();
        }

        public static string[] GetTraitIdsFromPathString(string traitPathString)
        {
            // Empty pieces are dropped, so "a||b" gives ["a","b"] and an empty string gives an
            // empty array.
            return traitPathString.Split(new[] {TraitPathSeparator},
                System.StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The first id never gets a separator in front of it, so ("a") gives "a" and ("a","b")
        /// gives "a|b".
        /// </summary>
        public static string ToTraitPathString(string traitId, params string[] traitIds)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(traitId);
            foreach (var item in traitIds)
            {
                sb.Append(TraitPathSeparator);
                sb.Append(item);
            }

            return sb.ToString();
        }

        public static string ToTraitPathString(Trait trait, params Trait[] traits)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(trait.Id);
            foreach (var item in traits)
            {
                sb.Append(TraitPathSeparator);
                sb.Append(item.Id);
            }

            return sb.ToString();
        }
    }
}
