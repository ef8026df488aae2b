using System;
using System.Collections.Generic;

namespace Secure_Web_Browser.Helpers
{
    /// <summary>
    /// Result of an apply attempt. <see cref="RestartReasons"/> and <see cref="LiveReasons"/>
    /// are human-readable strings describing what triggered each class of action.
    /// </summary>
    public sealed class UpdateOutcome
    {
        /// <summary>
        /// All properties are init-only. The reason lists default to empty arrays, so they are
        /// non-null unless a creator explicitly assigns null.
        /// </summary>
        public UpdateResult Result { get; init; }

        /// <summary>
        /// Number of managed-section keys whose value differed between the old and new configuration.
        /// Defaults to 0.
        /// </summary>
        public int ChangedKeys { get; init; }

        /// <summary>The value of at least one restart-critical key changed.</summary>
        public IReadOnlyList<string> RestartReasons { get; init; } = Array.Empty<string>();

        /// <summary>Only live-reloadable sections changed.</summary>
        public IReadOnlyList<string> LiveReasons { get; init; } = Array.Empty<string>();
    }
}
