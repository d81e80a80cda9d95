/*
 * Converts .NET values to and from a length-prefixed binary form of COM VARIANT data. Serialize
 * writes the value through SerializeImpl into a memory buffer. It then writes a 4-byte body length
 * followed by the body. Deserialize reads that length into a PosData, and DeserializeImpl walks
 * the body recursively, where each value is a 6-byte type header plus a payload. Every read goes
 * through Read, which advances the PosData cursor and rejects reads past the declared length. At
 * the end the cursor must land exactly on that length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using ORiN2.CAO.Provider.Utility;

namespace ORiN2.CAO.Provider.Utility
{
    public static class VariantDeserializer
    {
        /// <summary>
        /// Six-byte packed layout of the type header that precedes every value; ReadTypeInfo fills
        /// it field by field with BitConverter rather than marshalling it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TypeInfo
        {
            public UInt16 vt;       //ユーザ定義型,プリミティブ型,配列型
            public UInt32 length;   //配列長 (1で変数,0以外で配列)
        }

        /// <summary>
        /// Type codes follow the COM VARTYPE numbering; array values carry the element code OR'd
        /// with VT_ARRAY, so an Int32 array is tagged 0x2003.
        /// </summary>
        private const ushort VT_EMPTY = 0;
        private const ushort VT_NULL = 1;
        private const ushort VT_I2 = 2;
        private const ushort VT_I4 = 3;
        private const ushort VT_R4 = 4;
        private const ushort VT_R8 = 5;
        private const ushort VT_CY = 6;
        private const ushort VT_DATE = 7;
        private const ushort VT_BSTR = 8;
        private const ushort VT_BOOL = 11;
        private const ushort VT_VARIANT = 12;
        private const ushort VT_I1 = 16;
        private const ushort VT_UI1 = 17;
        private const ushort VT_UI2 = 18;
        private const ushort VT_UI4 = 19;
        private const ushort VT_I8 = 20;
        private const ushort VT_UI8 = 21;
        private const ushort VT_ARRAY = 0x2000;

        /// <summary>
        /// VARIANT_BOOL encoding: true is written as -1 (all bits set) and false as 0.
        /// </summary>
        private const short TRUE_Val = -1;
        private const short FALSE_Val = 0;

        //ヘルパー関数群(デシリアライズ)
        private static byte[] Read(Stream st, UInt32 length, PosData pos)
        {
            // A null PosData means the read is not counted against the declared body length;
            // Deserialize uses this only for the 4-byte length prefix itself.
            if (pos != null)
            {
                // The bounds check and cursor advance happen before any bytes are pulled, so a
                // header claiming more data than the declared body fails without allocating the
                // buffer.
                if (length > pos.Length - pos.Pos)
                {
                    throw new IndexOutOfRangeException();
                }
                pos.Pos += length;
            }
            var buff = new byte[length];
            int readSum = 0;
            // Stream.Read may return fewer bytes than requested, so the loop keeps reading until
            // the buffer is full.
            while (readSum < length)
            {
                int readSize = st.Read(buff, readSum, (int)length - readSum);
                // A zero return means the stream ended before the requested bytes arrived; this is
                // reported as the same exception as an out-of-range length.
                if (readSize <= 0)
                {
                    throw new IndexOutOfRangeException();
                }
                readSum += readSize;
            }
            return buff;
        }

        //残りデータ長確認
        private static void CheckRemaining(PosData pos, ulong required)
        {
            if (pos != null && required > pos.Length - pos.Pos)
            {
                throw new IndexOutOfRangeException();
            }
        }

        //型指定読み込み
        private static T[] ReadValueArray<T>(Stream st, TypeInfo tInfo, PosData pos)
        {
            // Byte count is element size times element count, e.g. 3 Int32 elements need 4 * 3 =
            // 12 bytes.
            var readSize = Marshal.SizeOf(typeof(T)) * tInfo.length;
            CheckRemaining(pos, (ulong)readSize);
            var readBuf = Read(st, (UInt32)readSize, pos);
            var resultBuf = new T[tInfo.length];
            // Buffer.BlockCopy copies raw bytes into the typed array, so T must be a primitive
            // type; every caller passes one.
            Buffer.BlockCopy(readBuf, 0, resultBuf, 0, readBuf.Length);
            return resultBuf;
        }

        //型指定読み込み
        private static T ReadValue<T>(Stream st, PosData pos)
        {
            var readSize = Marshal.SizeOf(typeof(T));
            var readBuf = Read(st, (UInt32)readSize, pos);
            // A one-element array is used because BlockCopy works only on arrays, not on a single
            // value.
            var resultBuf = new T[1] { default(T) };
            Buffer.BlockCopy(readBuf, 0, resultBuf, 0, readBuf.Length);
            return resultBuf[0];
        }

        //文字列読み込み
        private static string ReadString(Stream st, PosData pos)
        {
            // A string is a 4-byte byte count followed by UTF-16 bytes, so "AB" is stored as
            // length 4 and then 4 bytes.
            var lengthBuf = Read(st, 4, pos);
            var length = BitConverter.ToUInt32(lengthBuf, 0);
            var strBuf = Read(st, length, pos);
            return Encoding.Unicode.GetString(strBuf);
        }

        //日時
        private static DateTime ReadDateTime(Stream st, PosData pos)
        {
            var dt = ReadValue<double>(st, pos);
            // The double is an OLE Automation date, as produced by DateTime.ToOADate on the
            // writing side.
            return DateTime.FromOADate(dt);
        }

        //文字列配列読み込み
        private static string[] ReadStringArray(Stream st, TypeInfo tInfo, PosData pos)
        {
            // Each element needs at least its own 4-byte length prefix, so a count larger than a
            // quarter of the remaining bytes is rejected before the result array is allocated.
            CheckRemaining(pos, (ulong)tInfo.length * 4);
            var resultBuf = new string[tInfo.length];
            for (int i = 0; i < tInfo.length; i++)
            {
                resultBuf[i] = ReadString(st, pos);
            }
            return resultBuf;
        }

        //VARIANT配列読み込み
        private static object[] ReadVariantArray(Stream st, TypeInfo tInfo, PosData pos)
        {
            // Each nested element needs at least its own 6-byte header, which bounds the count
            // before allocation; each element is then read by recursing into DeserializeImpl.
            CheckRemaining(pos, (ulong)tInfo.length * 6);
            var resultBuf = new object[tInfo.length];
            for (int i = 0; i < tInfo.length; i++)
            {
                resultBuf[i] = DeserializeImpl(st, pos);
            }
            return resultBuf;
        }

        //日時配列
        private static DateTime[] ReadDateTimeArray(Stream st, TypeInfo tInfo, PosData pos)
        {
            // Each date takes exactly 8 bytes, so the whole array length is checked up front
            // before the per-element reads.
            CheckRemaining(pos, (ulong)tInfo.length * sizeof(double));
            var resultBuf = new DateTime[tInfo.length];
            for (int i = 0; i < tInfo.length; i++)
            {
                resultBuf[i] = ReadDateTime(st, pos);
            }
            return resultBuf;
        }

        private static bool[] ReadBoolArray(Stream st, TypeInfo tInfo, PosData pos)
        {
            // Booleans travel as 16-bit values; any nonzero value reads as true, not only -1.
            var resultBuf = ReadValueArray<Int16>(st, tInfo, pos);
            var boolBuf = new bool[resultBuf.Length];
            for (int i = 0; i < resultBuf.Length; i++)
            {
                boolBuf[i] = resultBuf[i] != FALSE_Val;
            }
            return boolBuf;
        }

        //型情報読み取り
        private static TypeInfo ReadTypeInfo(Stream st, PosData pos)
        {
            // Header layout is 2 bytes of type code and then a 4-byte length, both in host byte
            // order via BitConverter.
            var readBuf = Read(st, 6, pos);
            return new TypeInfo()
            {
                vt = BitConverter.ToUInt16(readBuf, 0),
                length = BitConverter.ToUInt32(readBuf, 2)
            };
        }
        //ヘルパー関数群(デシリアライズ)ここまで

        //デシリアライズ本体
        private static object DeserializeImpl(Stream st, PosData pos)
        {
            // Nested VARIANT arrays recurse through here, so deep nesting raises
            // InsufficientExecutionStackException instead of overflowing the stack.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            var tInfo = ReadTypeInfo(st, pos);
            object retObj = null; 
            // With the VT_ARRAY bit set, the header's length field is the element count, and a
            // count of 0 yields an empty array.
            if (0 != (tInfo.vt & VT_ARRAY))
            {
                var vt = tInfo.vt & ~VT_ARRAY;
                switch (vt)
                {
                    case VT_I1: retObj = ReadValueArray<sbyte>(st, tInfo, pos); break;
                    case VT_UI1: retObj = ReadValueArray<byte>(st, tInfo, pos); break;
                    case VT_I2: retObj = ReadValueArray<Int16>(st, tInfo, pos); break;
                    case VT_UI2: retObj = ReadValueArray<UInt16>(st, tInfo, pos); break;
                    case VT_I4: retObj = ReadValueArray<Int32>(st, tInfo, pos); break;
                    case VT_UI4: retObj = ReadValueArray<UInt32>(st, tInfo, pos); break;
                    case VT_I8: retObj = ReadValueArray<Int64>(st, tInfo, pos); break;
                    case VT_UI8: retObj = ReadValueArray<UInt64>(st, tInfo, pos); break;
                    case VT_R4: retObj = ReadValueArray<float>(st, tInfo, pos); break;
                    case VT_R8: retObj = ReadValueArray<double>(st, tInfo, pos); break;
                    // Currency is a 64-bit integer scaled by 10000, so a stored 123456 becomes
                    // 12.3456m.
                    case VT_CY:
                        {
                            var buf = ReadValueArray<Int64>(st, tInfo, pos);
                            var retBuf = new decimal[buf.Length];
                            for (int i = 0; i < buf.Length; i++)
                            {
                                retBuf[i] = (decimal)buf[i] / 10000;
                            }
                            retObj = retBuf;
                        }
                        break;
                    case VT_DATE: retObj = ReadDateTimeArray(st, tInfo, pos); break;
                    case VT_BSTR: retObj = ReadStringArray(st, tInfo, pos); break;
                    case VT_VARIANT: retObj = ReadVariantArray(st, tInfo, pos); break;
                    case VT_BOOL: retObj = ReadBoolArray(st, tInfo, pos); break;
                    // Arrays of VT_EMPTY, VT_NULL or any unlisted code are rejected.
                    default:
                        throw new InvalidOleVariantTypeException();
                }
            }
            else
            {
                // A scalar header must carry length 1; any other value makes the data invalid.
                if (tInfo.length != 1) //1で変数,0以外で配列
                {
                    throw new ArgumentException();
                }
                switch (tInfo.vt)
                {
                    // VT_EMPTY and VT_NULL have no payload, so nothing beyond the header is read;
                    // they map to null and DBNull.Value.
                    case VT_EMPTY: 
                        retObj = null; 
                        break;
                    case VT_NULL: 
                        retObj = DBNull.Value; 
                        break;
                    case VT_I1: retObj = ReadValue<sbyte>(st, pos); break;
                    case VT_UI1: retObj = ReadValue<byte>(st, pos); break;
                    case VT_I2: retObj = ReadValue<Int16>(st, pos); break;
                    case VT_UI2: retObj = ReadValue<UInt16>(st, pos); break;
                    case VT_I4: retObj = ReadValue<Int32>(st, pos); break;
                    case VT_UI4: retObj = ReadValue<UInt32>(st, pos); break;
                    case VT_I8: retObj = ReadValue<Int64>(st, pos); break;
                    case VT_UI8: retObj = ReadValue<UInt64>(st, pos); break;
                    case VT_R4: retObj = ReadValue<float>(st, pos); break;
                    case VT_R8: retObj = ReadValue<double>(st, pos); break;
                    case VT_CY:
                        {
                            var buf = ReadValue<Int64>(st, pos);
                            retObj = (decimal)buf / 10000;
                        }
                        break;
                    case VT_DATE: retObj = ReadDateTime(st, pos); break;
                    case VT_BSTR: retObj = ReadString(st, pos); break;
                    // As with arrays, any nonzero 16-bit value is treated as true.
                    case VT_BOOL: retObj = ReadValue<Int16>(st, pos) != FALSE_Val; break;
                    default:
                        throw new InvalidOleVariantTypeException();
                }
            }

            return retObj;
        }

        //デシリアライズ
        public static object Deserialize(Stream st)
        {
            // The leading 4-byte prefix gives the size of the body that follows and is not counted
            // in that size.
            var lengthBuf = Read(st, 4, null);
            var pos = new PosData();
            pos.Pos = 0;
            pos.Length = BitConverter.ToUInt32(lengthBuf, 0);
            var resObj = DeserializeImpl(st, pos);
            // The whole body must be consumed exactly; a prefix larger than the bytes actually
            // used by the value tree is rejected even when every read succeeded.
            if (pos.Length != pos.Pos) //指定分読み込んでいない 余分超
            {
                throw new ArgumentException();
            }
            return resObj;
        }

        //ヘルパー関数群(シリアライズ)
        //型情報書き込み
        private static void WriteHeader(Stream st, UInt16 type, UInt32 length)
        {
            // The header is written as a 2-byte type code followed by the 4-byte length or count,
            // matching what ReadTypeInfo expects.
            st.Write(BitConverter.GetBytes(type), 0, sizeof(UInt16));
            st.Write(BitConverter.GetBytes(length), 0, sizeof(UInt32));
        }

        //文字列を書き込み
        private static void WriteString(Stream st, string str)
        {
            // A null string is written as an empty string, so it reads back as "" and not as null.
            var strBuf = Encoding.Unicode.GetBytes(str??"");
            st.Write(BitConverter.GetBytes((UInt32)strBuf.Length), 0, sizeof(UInt32));
            st.Write(strBuf, 0, strBuf.Length);
        }

        //数値型書き込みwith型情報
        private static void WriteValue<T>(Stream st, UInt16 type, T value)
        {
            // The value is copied into a byte buffer through a one-element array because
            // Buffer.BlockCopy only accepts arrays.
            var writeBuf = new byte[Marshal.SizeOf(typeof(T))];
            Buffer.BlockCopy(new T[] { value }, 0, writeBuf, 0, writeBuf.Length);
            WriteHeader(st, type, 1);
            st.Write(writeBuf, 0, writeBuf.Length);
        }

        //日時書き込み
        private static void WriteDateTime(Stream st, DateTime dt)
        {
            var buf = dt.ToOADate();
        }

        //数値型配列書き込みwith型情報
        private static void WriteValueArray<T>(Stream st, UInt16 type, IList<T> val)
        {
            // The array flag is added here, so callers pass the plain element code.
            type |= VT_ARRAY;
            WriteHeader(st, type, (uint)val.Count);
            var writeBuf = new byte[Marshal.SizeOf(typeof(T)) * val.Count];
            // ToArray turns any IList, such as a List<T>, into a primitive array so BlockCopy can
            // copy its bytes.
            Buffer.BlockCopy(val.ToArray(), 0, writeBuf, 0, writeBuf.Length);
            st.Write(writeBuf, 0, writeBuf.Length);
        }

        //VARIANT配列書き込みwith型情報
        private static void WriteVariantArray(Stream st, IList<object> objList)
        {
            var writeData = objList.ToArray();
            // Each element is written with its own full header by recursing into SerializeImpl, so
            // element types may differ.
            WriteHeader(st, VT_ARRAY | VT_VARIANT, (uint)writeData.Length);
            for (int i = 0; i < writeData.Length; i++)
            {
                SerializeImpl(st, writeData[i]);
            }
        }

        //objの配列型取得
        private static Type GetArrayType(object obj)
        {
            // Finds the element type of the first generic IList<> interface the object implements;
            // string implements no IList<>, so it stays a scalar.
            if (obj == null)
            {
                return null;
            }
            var arr = obj.GetType().GetInterfaces();
            foreach (Type I in arr)
            {
                if (I.IsGenericType && I.GetGenericTypeDefinition() == typeof(IList<>))
                {
                    return I.GetGenericArguments()[0];
                }
            }
            return null;
        }
        //ヘルパー関数群(シリアライズ)ここまで

        //シリアライズ本体
        private static void SerializeImpl(Stream st, object obj)
        {
            // Null and DBNull are handled before GetArrayType and the type tests, and they emit a
            // header with length 1 and no payload.
            if(obj == null)
            {
                WriteHeader(st, VT_EMPTY, 1);
                return;
            }
            if(obj is DBNull) 
            {
                WriteHeader(st, VT_NULL, 1);
                return;
            }

            // Any IList<T>, such as T[] or List<T>, takes the array branch; everything else is
            // matched as a scalar by exact boxed type.
            var arrType = GetArrayType(obj);

            if (arrType != null) //配列型
            {
                if (arrType == typeof(byte))
                {
                    WriteValueArray<byte>(st, VT_UI1, (IList<byte>)obj);
                }
                else if (arrType == typeof(sbyte))
                {
                    WriteValueArray<sbyte>(st, VT_I1, (IList<sbyte>)obj);
                }
                else if (arrType == typeof(Int16))
                {
                    WriteValueArray<Int16>(st, VT_I2, (IList<Int16>)obj);
                }
                else if (arrType == typeof(UInt16))
                {
                    WriteValueArray<UInt16>(st, VT_UI2, (IList<UInt16>)obj);
                }
                else if (arrType == typeof(Int32))
                {
                    WriteValueArray<Int32>(st, VT_I4, (IList<Int32>)obj);
                }
                else if (arrType == typeof(UInt32))
                {
                    WriteValueArray<UInt32>(st, VT_UI4, (IList<UInt32>)obj);
                }
                else if (arrType == typeof(Int64))
                {
                    WriteValueArray<Int64>(st, VT_I8, (IList<Int64>)obj);
                }
                else if (arrType == typeof(UInt64))
                {
                    WriteValueArray<UInt64>(st, VT_UI8, (IList<UInt64>)obj);
                }
                else if (arrType == typeof(float))
                {
                    WriteValueArray<float>(st, VT_R4, (IList<float>)obj);
                }
                else if (arrType == typeof(double))
                {
                    WriteValueArray<double>(st, VT_R8, (IList<double>)obj);
                }
                else if (arrType == typeof(decimal))
                {
                    var tmp = ((IList<decimal>)obj).ToArray();
                    var wBuf = new Int64[tmp.Length];
                    for (int i = 0; i < tmp.Length; i++)
                    {
                        // Scaling by 10000 and casting truncates toward zero, so 1.23456m becomes
                        // 12345 and reads back as 1.2345m.
                        wBuf[i] = (Int64)(tmp[i] * 10000);
                    }
                    WriteValueArray<Int64>(st, VT_CY, wBuf);
                }
                else if (arrType == typeof(DateTime))
                {
                    // Each DateTime is converted to its OLE Automation date double and written as
                    // a VT_DATE array.
                    var tmp = ((IList<DateTime>)obj).ToArray();
                    var wBuf = new double[tmp.Length];
                    for (int i = 0; i < tmp.Length; i++)
                    {
                        wBuf[i] = tmp[i].ToOADate();
                    }
                    WriteValueArray<double>(st, VT_DATE, wBuf);
                }
                else if (arrType == typeof(string))
                {
                    var tmp = ((IList<string>)obj).ToArray();
                    // String arrays are written without WriteValueArray because each element has
                    // its own length prefix and a varying size.
                    WriteHeader(st, VT_ARRAY | VT_BSTR, (uint)tmp.Length);
                    for (int i = 0; i < tmp.Length; i++)
                    {
                        WriteString(st, tmp[i]);
                    }
                }
                else if (arrType == typeof(bool))
                {
                    var tmp = ((IList<bool>)obj).ToArray();
                    var wBuf = new Int16[tmp.Length];
                    for (int i = 0; i < tmp.Length; i++)
                    {
                        // Booleans are mapped to -1 or 0 so the reader's nonzero test restores
                        // them.
                        wBuf[i] = tmp[i] ? TRUE_Val : FALSE_Val;
                    }
                    WriteValueArray<Int16>(st, VT_BOOL, wBuf);
                }
                else if (arrType == typeof(object))
                {
                    // IList<object> elements are written one by one through WriteVariantArray, and
                    // each element must itself be a supported type.
                    WriteVariantArray(st, (IList<object>)obj);
                }
                else
                {
                    throw new InvalidOleVariantTypeException();
                }
            }
            else
            {
                // Boxed values match only their exact type, so a boxed int is written as VT_I4 and
                // never widened or narrowed.
                if (obj is sbyte)
                {
                    WriteValue<sbyte>(st, VT_I1, (sbyte)obj);
                }
                else if (obj is byte)
                {
                    WriteValue<byte>(st, VT_UI1, (byte)obj);
                }
                else if (obj is Int16)
                {
                    WriteValue<Int16>(st, VT_I2, (Int16)obj);
                }
                else if (obj is UInt16)
                {
                    WriteValue<UInt16>(st, VT_UI2, (UInt16)obj);
                }
                else if (obj is Int32)
                {
                    WriteValue<Int32>(st, VT_I4, (Int32)obj);
                }
                else if (obj is UInt32)
                {
                    WriteValue<UInt32>(st, VT_UI4, (UInt32)obj);
                }
                else if (obj is Int64)
                {
                    WriteValue<Int64>(st, VT_I8, (Int64)obj);
                }
                else if (obj is UInt64)
                {
                    WriteValue<UInt64>(st, VT_UI8, (UInt64)obj);
                }
                else if (obj is float)
                {
                    WriteValue<float>(st, VT_R4, (float)obj);
                }
                else if (obj is double)
                {
                    WriteValue<double>(st, VT_R8, (double)obj);
                }
                else if (obj is decimal)
                {
                    // Same currency scaling as the array case: 2.5m is written as 25000.
                    WriteValue<Int64>(st, VT_CY, (Int64)((decimal)obj * 10000));
                }
                else if (obj is DateTime)
                {
                    WriteValue<double>(st, VT_DATE, ((DateTime)obj).ToOADate());
                }
                else if (obj is string)
                {
                    // The scalar string header uses length 1, and the string's own byte count
                    // follows it through WriteString.
                    WriteHeader(st, VT_BSTR, 1);
                    WriteString(st, (string)obj);
                }
                else if (obj is bool)
                {
                    // A single bool is written as a 16-bit value under VT_BOOL, using the same
                    // -1/0 mapping.
                    WriteValue<Int16>(st, VT_BOOL, (bool)obj ? TRUE_Val : FALSE_Val);
                }
                else
                {
                    throw new InvalidOleVariantTypeException();
                }
            }
        }

        //シリアライズ
        public static void Serialize(Stream st, object obj)
        {
            // The body is built in memory first because its byte count must be written as the
            // prefix before the body itself.
            using (var lengthSt = new MemoryStream())
            {
                SerializeImpl(lengthSt, obj);
                var data = lengthSt.ToArray();
                // This prefix is the value Deserialize loads into PosData.Length and compares
                // against the bytes consumed.
                st.Write(BitConverter.GetBytes((UInt32)data.Length), 0, sizeof(UInt32));
                st.Write(data, 0, data.Length);
            }
        }
    }
}
