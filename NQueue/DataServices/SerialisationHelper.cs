/*
 * Converts objects to and from XML strings with XmlSerializer, passing the text through UTF-8
 * bytes in a memory stream. SerialiseObject chooses the serializer from the runtime type, so
 * DeserialiseObject must be given that same type to read the string back.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Text;


namespace NQueue.DataServices
{
    public class SerialisationHelper
    {

        public static string SerialiseObject(object objectToSerialise)
        {
            // A null argument throws at GetType, before any serialization is attempted.
            XmlSerializer ser = new XmlSerializer(objectToSerialise.GetType());
            MemoryStream memStream = new MemoryStream();
            ser.Serialize(memStream, objectToSerialise);

            return Encoding.UTF8.GetString( memStream.ToArray());

        }

        public static object DeserialiseObject(string  serialisedObject, Type objectType)
        {
            byte[] data = Encoding.UTF8.GetBytes(serialisedObject);

            MemoryStream memStream = new MemoryStream(data, 0, data.Length, true,true);

            XmlSerializer ser = new XmlSerializer(objectType);
            
            return ser.Deserialize(memStream);
        }
    }
}
