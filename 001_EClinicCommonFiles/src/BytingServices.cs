/*
 * Converts objects to byte arrays with BinaryFormatter and back, and also offers helpers to drop
 * one element from an array and to write bytes to a file. ToByteArray and FromByteArray are meant
 * as a pair: a null object becomes a null array, and a null array becomes default(T). On the way
 * back, TransferModelsBinder checks every type named in the bytes, so only this library's models
 * and the plain values, lists and arrays inside them are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace E_ClinicCommonFiles
{
    public static class BytingServices
    {
        /// <summary>
        /// Any object in the graph whose type is not marked [Serializable] makes BinaryFormatter
        /// throw, which is why every model here carries that attribute.
        /// </summary>
        public static byte[] ToByteArray<T>(T obj)
        {
            if (obj == null)
            {
                return null;
            }
            BinaryFormatter bf = new BinaryFormatter();
            using (MemoryStream ms = new MemoryStream())
            {
                bf.Serialize(ms, obj);
                return ms.ToArray();
            }
        }
        public static T FromByteArray<T>(byte[] data)
        {
            if (data == null)
            {
                return default(T);
            }
            // The binder is set only when reading, because writing builds no types from the bytes.
            BinaryFormatter bf = new BinaryFormatter() { Binder = new TransferModelsBinder() };
            using (MemoryStream ms = new MemoryStream(data))
            {
                // The cast throws InvalidCastException if the stream's root object is not a T.
                return (T)bf.Deserialize(ms);
            }
        }
        /// <summary>
        /// Lets the formatter build only the models of this library and the plain values, lists
        /// and arrays they hold; bytes that name any other type are refused before it is made.
        /// </summary>
        sealed class TransferModelsBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // If the assembly-qualified name does not resolve, GetType returns null, and that
                // counts as a refusal, the same as a type outside the allowed set.
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsTransferType(type))
                    throw new SerializationException("The data holds a type that is not a transfer model: " + typeName);
                return type;
            }

            static bool IsTransferType(Type type)
            {
                // Arrays and generic arguments are checked through their element types, so byte[]
                // in VisitsAttachments passes as an array of a primitive, and List<Visitors>
                // passes as a list of a model.
                if (type.IsArray)
                    return IsTransferType(type.GetElementType());
                if (type.IsGenericType)
                    return (type.GetGenericTypeDefinition() == typeof(List<>) || type.GetGenericTypeDefinition() == typeof(Nullable<>)) && type.GetGenericArguments().All(IsTransferType);
                return type.Assembly == typeof(BytingServices).Assembly || type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime);
            }
        }
        /// <summary>
        /// Builds a new array one shorter and copies the parts before and after index. Example:
        /// {a,b,c,d} with index 1 copies a, then copies c and d into positions 1 and 2, giving
        /// {a,c,d}. An empty source asks for a length of -1, and new T[-1] throws.
        /// </summary>
        public static T[] RemoveAt<T>(this T[] source, int index)
        {
            T[] dest = new T[source.Length - 1];
            if (index > 0)
            {
                Array.Copy(source, 0, dest, 0, index);
            }

            if (index < source.Length - 1)
            {
                Array.Copy(source, index + 1, dest, index, source.Length - index - 1);
            }

            return dest;
        }
        /// <summary>
        /// FileMode.Create overwrites any existing file. Any exception, such as a null array or a
        /// bad path, is written to the console and reported as false instead of being thrown.
        /// </summary>
        public static bool ByteArrayToFile(string fileName, byte[] byteArray)
        {
            try
            {
                using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(byteArray, 0, byteArray.Length);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception caught in process: {0}", ex);
                return false;
            }
        }
    }
}
