/*
 * Holds the server's comments answer for a news item as a bindable model with an error flag, a
 * comments string and the list of comment entries. Each setter raises PropertyChanged only when
 * the value really changes, so bound views refresh once per change.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Prism.Mvvm;

namespace One
{
	public class AllCommentsForNewsDto : BindableBase
	{
        // Modell-Eigenschaften
        // -----------------------
        private bool _error;
        [JsonProperty("error")] public bool Error
        {
            get => _error;
            set
            {
                if (_error == value)
                {
                    return;
                }

                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        private string _comments;
        [JsonProperty("comments")] public string Comments
        {
            get => _comments;
            set
            {
                // Ordinal comparison, so strings that differ only in case count as a change.
                if (string.Equals(_comments, value, StringComparison.Ordinal))
                {
                    return;
                }

                _comments = value;
                OnPropertyChanged(nameof(Comments));
            }
        }

        private List<NewsCommentDto> _allCommentsOfNews;

        [JsonProperty("allCommentsOfNews")]
        public List<NewsCommentDto> AllCommentsOfNews
        {
            get => _allCommentsOfNews;
            set
            {
                // Static Equals on two lists compares references, so only the same list instance,
                // or null twice, is skipped; a new list with equal contents still notifies.
                if (Equals(AllCommentsOfNews, value))
                {
                    return;
                }
                _allCommentsOfNews = value;
                OnPropertyChanged(nameof(AllCommentsOfNews));
            }
        }
	}
}
