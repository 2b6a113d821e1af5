// Stand-in for UnityEngine.TextAsset: an asset holding the text (or bytes) the host gives it.
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset() : this(string.Empty) { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        /// <summary>
        /// Re-encodes the text as UTF-8 on each call; Unity gives the asset's raw bytes.
        /// </summary>
        public byte[] bytes => Encoding.UTF8.GetBytes(text);
    }
}
