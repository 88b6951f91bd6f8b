using System.Collections.Generic;
using System.Xml;

namespace Mivolix.Action
{
    internal delegate void XmlElementFoundEventHandler();

    internal static class SerializationUtility
    {

        public static void WriteBooleanElement(System.Xml.XmlWriter writer, string name, bool value)
        {
            writer.WriteStartElement(name);
            writer.WriteValue(value);
            writer.WriteEndElement();
        }

        ///<summary>要素の読み飛ばし
        /// 現在の場所は要素上での呼び出しであることが前提
        ///</summary>
        public static void SkipElement(System.Xml.XmlReader reader)
        {
            reader.Skip();
        }


		/// <summary>
		/// 各タグを読み込む
		/// </summary>
		/// <param name="reader">入力先</param>
		/// <param name="dic">タグ名とXmlElementFoundEventHandlerのペア。XmlElementFoundEventHanler中でXmlReaderの状態を進めること。</param>
		/// <param name="lastTagName">終了タグ名</param>
        public static void ParseTree(System.Xml.XmlReader reader, Dictionary<string, XmlElementFoundEventHandler> dic, string lastTagName)
		{
			// The root's depth is recorded so that a nested element with the same end-tag name
			// does not end parsing early.
			var start = reader.Depth;	//	deep
			// A self-closing root has no end tag: moving past it ends parsing.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}
			// Moves from the root start tag onto its first child.
			reader.Read();
			// A root with no children stands on its own end tag at once.
			if (start == reader.Depth && reader.NodeType == XmlNodeType.EndElement)
			{
				reader.ReadEndElement();
				return;
			}

			while (true)
			{
				//ループの入り口、リーダーの状態は開始タグ上で呼ばれる前提
				if (dic.ContainsKey(reader.Name))
				{
					// Each handler must move the reader past its element; otherwise the loop sees
					// the same node again.
					dic[reader.Name]();
				}
				else
				{
					SkipElement(reader);
				}
                // At end of file the loop stops without reading an end tag.
                if (!reader.EOF)
                {
                    // ParseTreeを3階層以上呼びだした場合、終了判定が正しくされないので、start と タグ名を条件にしています。
                    if (start != reader.Depth || reader.NodeType != XmlNodeType.EndElement || reader.Name.Equals(lastTagName) != true)
                    {
                        continue;
                    }
                    reader.ReadEndElement();
                }
                break;
			}
		}
    }
}
