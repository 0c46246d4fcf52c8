/*
 * Models one parsed search-engine hit: SearchEngineResult bundles the engine type, the search
 * string, the text range the hit covers and a table of SearchEngineResultComponent values keyed by
 * sercType. Both constructors check their input eagerly, rejecting the none type, invalid ranges,
 * null text and a missing title, url or excerpt. The marking and category methods hand the shared
 * classifier the URL text as key and the title plus excerpt as the text to judge.
 */
namespace Dranelix {
using System;
using System.Collections;

	/// <summary>
	/// SearchEngine describes exactly one search engine variant. 
	/// </summary>
	public  class SearchEngine {
        /// <summary>
        /// none serves as the unset value; the SearchEngineResult constructor rejects it.
        /// </summary>
        public enum seType {none, google};

        public SearchEngine() {
        }
    }

	/// <summary>
	/// SearchEngineResult holds all information on an item in search engine results:
	/// a title, an abstract/excerpt, an URL, and additional stuff like 'cached' etc.
	/// </summary>
    public class SearchEngineResult {
        protected SearchEngine.seType _seType = SearchEngine.seType.none;
        protected Hashtable _components = null;
        /// <summary>
        /// Span of the whole hit in the page text; each component holds its own range.
        /// </summary>
        protected TextRange _range;
        protected string _search = null;

        public SearchEngine.seType SeType {
            get { return _seType; }
        }

        public TextRange Range {get{return _range;}}

        public SearchEngineResultComponent Title {
            get { return _components[SearchEngineResultComponent.sercType.title] as SearchEngineResultComponent; }
        }

        public SearchEngineResultComponent Url {
            get { return _components[SearchEngineResultComponent.sercType.url] as SearchEngineResultComponent; }
        }

        public SearchEngineResultComponent Excerpt {
            get { return _components[SearchEngineResultComponent.sercType.excerpt] as SearchEngineResultComponent; }
        }

        public string Search { get { return _search; } }

        /// <summary>
        /// Unlike Title, Url and Excerpt, which use as and yield null for an entry that is not a
        /// component, this getter casts and throws InvalidCastException on one; the setter can also
        /// replace or null out the required entries after construction.
        /// </summary>
        public SearchEngineResultComponent this[SearchEngineResultComponent.sercType componentType] {
            get { return (SearchEngineResultComponent) _components[componentType]; }
            set { _components[componentType] = value; }
        }

        /// <summary>
        /// Checks run in the order type, range, components, and search may be null. The Hashtable
        /// is kept by reference, so later changes by the caller or through the indexer show up
        /// here.
        /// </summary>
        public SearchEngineResult(SearchEngine.seType seType, string search, Hashtable components, TextRange range) {
            if (seType == SearchEngine.seType.none)
                throw new ArgumentException("SearchEngine type must not be 'none'", "seType");
            _seType = seType;

            if (!range.Valid)
                throw new ArgumentException("Text range not valid.", "range");
            _range = range;

			_search = search;

            if (components == null)
                throw new ArgumentNullException("components");
            if (components[SearchEngineResultComponent.sercType.title] == null)
                throw new ArgumentException("SearchEngineResultComponent for 'title' must be specified.", "components");
            if (components[SearchEngineResultComponent.sercType.url] == null)
                throw new ArgumentException("SearchEngineResultComponent for 'url' must be specified.", "components");
            if (components[SearchEngineResultComponent.sercType.excerpt] == null)
                throw new ArgumentException("SearchEngineResultComponent for 'excerpt' must be specified.", "components");
            _components = components;
        }

        public void MarkAsCategory(Classifier.Category category) {
            // Concatenation calls each component's ToString, giving e.g. "Title text Excerpt
            // text"; a null Url throws NullReferenceException at ToString, while a null Title or
            // Excerpt just adds nothing.
            Classifier.GetClassifier().MarkAsCategory(Url.ToString(), Title+" "+Excerpt, category);
        }

        public void MarkAsNeutral() {
            Classifier.GetClassifier().MarkAsNeutral(Url.ToString(), Title+" "+Excerpt);
        }

        /// <summary>
        /// Returns the classifier's category; isExplicit, prob and info are filled by the
        /// classifier.
        /// </summary>
        public Classifier.Category GetCategory(out bool isExplicit, out double prob, out string info) {
            return Classifier.GetClassifier().GetCategory(Url.ToString(), Title+" "+Excerpt, out isExplicit, out prob, out info);
        }
    }

	/// <summary>
	/// A SearchEngineResultComponent is an item such as a title, an abstract/excerpt,
	/// an URL, and additional stuff like 'cached' etc.
	/// </summary>
	public class SearchEngineResultComponent {
        public enum sercType {none, title, url, excerpt, urlCached, urlSimilar, urlSameHost, size, date};

        protected sercType _type;
        protected TextRange _range;
        protected string _text;

        public sercType ComponentType {
            get { return _type; }
        }

        public TextRange Range {
            get { return _range; }
        }

        public string Text {
            get { return _text; }
        }

        /// <summary>
        /// Returns the raw text, which is what the classifier receives when components are
        /// concatenated.
        /// </summary>
        public override string ToString() {
            return _text;
        }

        /// <summary>
        /// Text may be empty but not null; the range must be valid.
        /// </summary>
        public SearchEngineResultComponent(sercType type, string text, TextRange range) {
            if (type == sercType.none)
                throw new ArgumentException("SearchEngineResultComponent type must not be 'none'", "type");
            _type = type;

            if (text == null)
                throw new ArgumentNullException("text");
            _text = text;

            if (!range.Valid)
                throw new ArgumentException("Text range not valid.", "range");
            _range = range;
        }
    }
}
