/*
 * What a check of an account config's XML found: one message a fault (a repair lists the elements
 * it dropped); none when the XML reads as options.
 */
using System.Collections.Generic;

namespace VeldaLin.Services
{
    public class XmlOptionValidationResult
    {
        public List<string> Errors { get; } = new List<string>();
        public bool IsValid => Errors.Count == 0;
        public string Message => string.Join("; ", Errors);
    }
}
