/*
 * A bindable news category read from JSON under lower-camel names. Every setter ignores an
 * ordinally equal value and otherwise stores it and raises PropertyChanged for its own name only,
 * since no other property depends on these values.
 */
using System;
using Newtonsoft.Json;
using Prism.Mvvm;

namespace One
{
    public class NewsCategoryDto : BindableBase
    {
        private string _ID;
        private string _Parent;
        private string _OrganisationId;
        private string _Value;
        private string _Ordering;
        private string _ProjectGroupId;

        [JsonProperty("id")]
        public string ID
        {
            get { return _ID; }
            set
            {
                // Ordinal comparison means a case-only difference counts as a change.
                if (string.Equals(_ID, value, StringComparison.Ordinal))
                    return;
                _ID = value;
                RaisePropertyChanged(nameof(ID));
            }
        }

        /// <summary>
        /// Parent holds another category's identifier as text, so the category tree can only be
        /// rebuilt by matching strings against ID.
        /// </summary>
        [JsonProperty("parent")]
        public string Parent
        {
            get { return _Parent; }
            set
            {
                if (string.Equals(_Parent, value, StringComparison.Ordinal))
                    return;
                _Parent = value;
                RaisePropertyChanged(nameof(Parent));
            }
        }

        [JsonProperty("organisationId")]
        public string OrganisationId
        {
            get { return _OrganisationId; }
            set
            {
                if (string.Equals(_OrganisationId, value, StringComparison.Ordinal))
                    return;
                _OrganisationId = value;
                RaisePropertyChanged(nameof(OrganisationId));
            }
        }

        [JsonProperty("value")]
        public string Value
        {
            get { return _Value; }
            set
            {
                if (string.Equals(_Value, value, StringComparison.Ordinal))
                    return;
                _Value = value;
                RaisePropertyChanged(nameof(Value));
            }
        }

        /// <summary>
        /// Ordering is text, not a number, so "10" sorts before "9" when ordered as strings.
        /// </summary>
        [JsonProperty("ordering")]
        public string Ordering
        {
            get { return _Ordering; }
            set
            {
                if (string.Equals(_Ordering, value, StringComparison.Ordinal))
                    return;
                _Ordering = value;
                RaisePropertyChanged(nameof(Ordering));
            }
        }

        [JsonProperty("projectGroupId")]
        public string ProjectGroupId
        {
            get { return _ProjectGroupId; }
            set
            {
                if (string.Equals(_ProjectGroupId, value, StringComparison.Ordinal))
                    return;
                _ProjectGroupId = value;
                RaisePropertyChanged(nameof(ProjectGroupId));
            }
        }
    }
}
