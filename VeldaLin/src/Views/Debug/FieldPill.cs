/*
 * One field of the selected packet under the hex view: its name and short value, its colour, where
 * its bytes are, and how to read its full value for "Copy value". IsActive marks the field the hex
 * view's caret is in.
 */
using System;
using System.Windows.Media;
using VeldaLin.Platform;

namespace VeldaLin.Views.Debug
{
    public class FieldPill : ObservableObject
    {
        private bool _isActive;

        public string Name { get; set; }
        public string Value { get; set; }
        public Brush Color { get; set; }
        public long Offset { get; set; }
        public long Length { get; set; }
        public Func<string> ReadFullValue { get; set; }

        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }
    }
}
