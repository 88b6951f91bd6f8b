/*
 * Creates OneNote actions from saved files. The fixed type GUID, the same one
 * OneNoteActionImpl.TypeId returns, is the only id this factory reports or accepts. Create
 * deserializes the file through XmlSerializer, which passes the element contents to
 * OneNoteActionImpl.ReadXml.
 */
using Mivolix.DocumentCapture.Action;
using System;
using System.Xml.Serialization;
using System.IO;
namespace Mivolix.Action
{
    public class ActionFactory : IActionFactory
    {
       private readonly System.Guid thisId = new Guid("A7829ABC-8B2B-4B5A-B8CF-DA4478369EE9");
        #region IActionTypes メンバ

        public System.Guid[] GetSupportedTypeId()
        {
            return new System.Guid[] { thisId };
        }

        #endregion

        #region IActionFactory メンバ

        public virtual bool IsSupportedType(System.Guid typeId)
        {
            return typeId == thisId;
        }

        public virtual IAction Create(System.Guid typeId, string fileName)
        {
            //  アクションの生成
            if (IsSupportedType(typeId) == false)
            {
                // Any other type id gives null rather than an exception, so callers must check the
                // result.
                return null;
            }

            XmlSerializer loader = new XmlSerializer(typeof(OneNoteActionImpl));
            using (var reader = new StreamReader(fileName))
            {
                return loader.Deserialize(reader) as OneNoteActionImpl;
            }

        }
        #endregion

    }
}
