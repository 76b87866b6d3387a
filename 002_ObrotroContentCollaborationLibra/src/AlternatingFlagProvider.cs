/*
 * Provider whose answers cycle instead of depending on the feature or the user. IsEnabled and
 * GetInt flip one shared boolean, so interleaved calls to the two alternate together. GetVariant
 * walks the variant list round-robin.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags
{
    /// <summary>
    /// Alternates feature flags between simple toggles and multivariate flags
    /// </summary>
    public class AlternatingFlagProvider : FeatureConfigurationProvider
    {
        /// <summary>
        /// Shared toggle for IsEnabled and GetInt. It starts false, so the first call to either
        /// returns true or 1.
        /// </summary>
        private bool _current;

        private readonly List<string> _variants;
        private int _currentVariant;

        public AlternatingFlagProvider() :
            this(new List<string> { "true", "false" })
        {
        }

        public AlternatingFlagProvider(IEnumerable<string> variants)
        {
            _variants = variants?.ToList() ?? throw new ArgumentNullException(nameof(variants));
            _currentVariant = 0;
        }

        public override string GetVariant(string featureName, UserContext context)
        {
            // Wraps back to the first variant once the index passes the end, so the default list
            // yields true, false, true and so on.
            if (_currentVariant >= _variants.Count)
            {
                _currentVariant = 0;
            }

            string result = _variants[_currentVariant];
            _currentVariant++;
            return result;
        }

        public override int GetInt(string featureName, int defaultValue, UserContext context)
        {
            _current = !_current;
            return Convert.ToInt32(_current);
        }

        public override bool IsEnabled(string featureName, UserContext context)
        {
            _current = !_current;
            return _current;
        }
    }
}
