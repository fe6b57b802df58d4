/*
 * Holds a validation outcome as two flags plus error and warning message lists, which the
 * constructor creates empty so callers can add messages at once.
 */
using System.Collections.Generic;

namespace Drarazo.Core.Processing.Tianzheng
{
    public sealed class TianzhengValidationResult
    {
        /// <summary>
        /// Nothing in this class sets IsValid or CanExecute from the lists; callers must set them.
        /// </summary>
        public bool IsValid { get; set; }
        public bool CanExecute { get; set; }
        public List<string> Errors { get; set; }
        public List<string> Warnings { get; set; }

        public TianzhengValidationResult()
        {
            Errors = new List<string>();
            Warnings = new List<string>();
        }
    }
}
