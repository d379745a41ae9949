using System.IO;
using System.Text;

namespace Sdk.Tests
{
    /// <summary>A console writer that can be read while other threads write to it.</summary>
    internal sealed class CapturingWriter : TextWriter
    {
        private readonly StringBuilder text = new StringBuilder();

        public override Encoding Encoding { get { return Encoding.UTF8; } }

        public override void Write(char value) { lock (text) text.Append(value); }

        public override void Write(string value) { lock (text) text.Append(value); }

        public override void WriteLine(string value) { lock (text) text.Append(value).Append('\n'); }

        internal string Text { get { lock (text) return text.ToString(); } }
    }
}
