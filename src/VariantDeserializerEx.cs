/*
 * Converts .NET values to and from a length-prefixed binary form of OLE VARIANT data. Serialize
 * builds the payload in a memory stream through SerializeImpl, then writes the payload's byte
 * count followed by the bytes. Deserialize reads that count into a PosData and passes it to
 * DeserializeImpl, which checks every later read against it. Each value is a header (type code,
 * rank, and one 32-bit length per dimension) followed by its data. Variant arrays contain further
 * headed values, so both sides recurse. Multidimensional arrays are handled in row-major order,
 * last index fastest, on both the write and read sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ORiN2.CAO.Provider.Utility
{
    /// <summary>
    /// Holds only static members; Serialize and Deserialize are the public pair, and the byte
    /// layout one writes is the layout the other expects.
    /// </summary>
    public class VariantDeserializerEx
    {
        /// <summary>
        /// Decoded header of one value: the VARIANT type code (possibly with the array flag set),
        /// the number of dimensions, and one length per dimension. Scalars are stored with rank 1
        /// and length 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TypeInfo
        {
            public ushort vt;
            public ushort rank;
            /// <summary>
            /// Has exactly rank entries, because ReadTypeInfo allocates it to that size.
            /// </summary>
            public uint[] length;
        }
        /// <summary>
        /// Type codes whose elements are primitive numbers and can be read by a raw byte copy.
        /// Bool, currency and date are absent because they need conversion on the way in.
        /// </summary>
        static readonly Dictionary<ushort, Type> READ_VALUE_TYPE_MAP = new Dictionary<ushort, Type>()
        {
            {(ushort)System.Runtime.InteropServices.VarEnum.VT_UI1, typeof(byte)},
            {(ushort)System.Runtime.InteropServices.VarEnum.VT_I1, typeof(sbyte)},
            {(ushort)System.Runtime.InteropServices.VarEnum.VT_I2, typeof(short)},
            {(ushort)System.Runtime.InteropServices.VarEnum.VT_UI2, typeof(ushort)},
            {(ushort)System.Runtime.InteropServices.VarEnum.VT_I4, typeof(int)},
            {(ushort)System.Runtime.InteropServices.VarEnum.VT_UI4, typeof(uint)},
            {(ushort)System.Runtime.InteropServices.VarEnum.VT_I8, typeof(long)},
            {(ushort)System.Runtime.InteropServices.VarEnum.VT_UI8, typeof(ulong)},
            {(ushort)System.Runtime.InteropServices.VarEnum.VT_R4, typeof(float)},
            {(ushort)System.Runtime.InteropServices.VarEnum.VT_R8, typeof(double)},
        };
        /// <summary>
        /// Inverse of the read map, keyed by exact runtime type. A boxed int matches, but an enum
        /// value or an enum array does not and ends in InvalidOleVariantTypeException.
        /// </summary>
        static readonly Dictionary<Type, ushort> WRITE_VALUE_TYPE_MAP = new Dictionary<Type, ushort>()
        {
            {typeof(byte), (ushort)System.Runtime.InteropServices.VarEnum.VT_UI1},
            {typeof(sbyte), (ushort)System.Runtime.InteropServices.VarEnum.VT_I1},
            {typeof(short), (ushort)System.Runtime.InteropServices.VarEnum.VT_I2},
            {typeof(ushort), (ushort)System.Runtime.InteropServices.VarEnum.VT_UI2},
            {typeof(int), (ushort)System.Runtime.InteropServices.VarEnum.VT_I4},
            {typeof(uint), (ushort)System.Runtime.InteropServices.VarEnum.VT_UI4},
            {typeof(long), (ushort)System.Runtime.InteropServices.VarEnum.VT_I8},
            {typeof(ulong), (ushort)System.Runtime.InteropServices.VarEnum.VT_UI8},
            {typeof(float), (ushort)System.Runtime.InteropServices.VarEnum.VT_R4},
            {typeof(double), (ushort)System.Runtime.InteropServices.VarEnum.VT_R8},
        };

        #region Deserialize functions
        /// <summary>
        /// Reads exactly length bytes, looping because Stream.Read may return fewer than requested.
        /// When pos is given, the request is checked against the bytes left in the declared payload
        /// before anything is read, and Pos is advanced up front.
        /// </summary>
        static byte[] Read(System.IO.Stream st, uint length, PosData pos)
        {
            if (pos != null)
            {
                // Compared as Length - Pos rather than Pos + length so the uint sum cannot wrap;
                // e.g. Pos 10 and Length 12 allow at most 2 more bytes.
                if (pos.Pos > pos.Length || length > pos.Length - pos.Pos)
                    throw new System.IndexOutOfRangeException();
                pos.Pos += length;
            }
            byte[] buf = new byte[length];
            int totalReadLength = 0;
            while (totalReadLength < length)
            {
                int sz = st.Read(buf, totalReadLength, (int)length - totalReadLength);
                // A zero return means the stream has ended. Without this check the loop would
                // never finish; it throws IndexOutOfRangeException instead.
                if (sz <= 0) throw new System.IndexOutOfRangeException();
                totalReadLength += sz;
            }
            return buf;
        }
        /// <summary>
        /// Multiplies elementSize by every dimension length in 64 bits and fails once the product
        /// exceeds uint.MaxValue. Checking after each step keeps both factors within 32 bits, so
        /// the 64-bit product cannot wrap. Example: lengths [3, 4] with elementSize 8 give 96. With
        /// elementSize 1 the result is the element count, which is how the object, bool and
        /// currency readers use it.
        /// </summary>
        static uint GetByteLength(TypeInfo tInfo, uint elementSize)
        {
            ulong total = elementSize;
            foreach (uint x in tInfo.length)
            {
                total *= x;
                if (total > uint.MaxValue)
                    throw new System.IndexOutOfRangeException();
            }
            return (uint)total;
        }
        /// <summary>
        /// Reads the whole block of primitive elements at once and copies the bytes straight into a
        /// new array of the declared shape. Buffer.BlockCopy fills a multidimensional array in
        /// row-major order, matching how WriteValueArray produced the bytes.
        /// </summary>
        static Array ReadValueArray(System.IO.Stream st, Type dataType, TypeInfo tInfo, PosData pos)
        {
            byte[] buf = Read(st, GetByteLength(tInfo, (uint)Marshal.SizeOf(dataType)), pos);
            // Convert.ToInt32 throws OverflowException for a dimension length above int.MaxValue.
            Array dest = Array.CreateInstance(dataType, tInfo.length.Select(x => Convert.ToInt32(x)).ToArray());
            Buffer.BlockCopy(buf, 0, dest, 0, buf.Length);
            return dest;
        }
        static T ReadValue<T>(System.IO.Stream st, PosData pos)
        {
            // Reads Marshal.SizeOf(T) bytes and reinterprets them through a one-element T array.
            // Buffer.BlockCopy only accepts primitive element types, and the bytes are taken in
            // host byte order.
            byte[] buf = Read(st, (uint)Marshal.SizeOf(typeof(T)), pos);
            T[] value = new T[1];
            Buffer.BlockCopy(buf, 0, value, 0, buf.Length);
            return value[0];
        }
        static string ReadString(System.IO.Stream st, PosData pos)
        {
            // A string is a 32-bit byte count followed by that many bytes of UTF-16 little-endian
            // text. The count is checked against the remaining payload inside Read before its
            // buffer is allocated.
            byte[] buf = Read(st, 4, pos);
            UInt32 length = BitConverter.ToUInt32(buf, 0);
            buf = Read(st, length, pos);
            return System.Text.Encoding.Unicode.GetString(buf);
        }
        static DateTime ReadDateTime(System.IO.Stream st, PosData pos)
        {
            // The stored double is an OLE Automation date, the same form the writer gets from
            // ToOADate.
            double date = ReadValue<double>(st, pos);
            return DateTime.FromOADate(date);
        }

        /// <summary>
        /// readFunc共通処理
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="S"></typeparam>
        /// <param name="st">出力Stream</param>
        /// <param name="indexList">arr配列の走査に使用した配列</param>
        /// <param name="arr">出力配列</param>
        static void ReadObjectArrayImpl(System.IO.Stream st, List<int> indexList, Array arr, PosData pos, Func<System.IO.Stream, PosData, object> readFunc)
        {
            // indexList holds the indices fixed so far, one per outer dimension; once it has one
            // per dimension, an element is read and stored at that position. For lengths [2, 3],
            // elements are read at (0,0), (0,1), (0,2), (1,0), (1,1), (1,2), the same order the
            // writer used.
            if (arr.Rank == indexList.Count)
            {   //自分がいる次元での走査終了時の処理
                arr.SetValue(readFunc(st, pos), indexList.ToArray());
            }
            else
            {   //自分がいる次元での、この次の次元の配列長を取得し、長さの数だけどんどん深く潜る
                int dataNum = arr.GetLength(indexList.Count);
                // Each level works on its own copy, so changing the last index here never alters
                // the caller's list.
                List<int> curList = new List<int>(indexList);
                curList.Add(0);
                for (int i = 0; i < dataNum; i++)
                {
                    curList[curList.Count - 1] = i;
                    ReadObjectArrayImpl(st, curList, arr, pos, readFunc);
                }
            }
        }
        /// <summary>
        /// STCH Objectの配列を出力
        /// </summary>
        /// <param name="st">出力Stream</param>
        /// <param name="tInfo">VARIANT型情報</param>
        /// <param name="pos">データ位置格納用クラス</param>
        /// <param name="readFunc">バイト列→STCH Object（VARIANTとして読み込む場合は具象クラス）変換処理</param>
        /// <returns></returns>
        static Array ReadObjectArray(System.IO.Stream st, Type dataType, TypeInfo tInfo, PosData pos, Func<System.IO.Stream, PosData, object> readFunc)
        {
            // The element count serves as a lower bound: every element occupies at least one byte,
            // so a count larger than the bytes left in the payload is rejected before the array is
            // allocated.
            uint elementNum = GetByteLength(tInfo, 1);
            if (pos != null && (pos.Pos > pos.Length || elementNum > pos.Length - pos.Pos))
                throw new System.IndexOutOfRangeException();
            Array arr = Array.CreateInstance(dataType, tInfo.length.Select(x => Convert.ToInt32(x)).ToArray());
            ReadObjectArrayImpl(st, new List<int>(), arr, pos, readFunc);
            return arr;
        }
        /// <summary>
        /// STCH Object配列専用なのは、string型を読み込むときにContainsKeyでエラーになってしまうため
        /// </summary>
        /// <param name="st"></param>
        /// <param name="tInfo"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        static Array ReadStringArray(System.IO.Stream st, TypeInfo tInfo, PosData pos)
        {
            return ReadObjectArray(st, typeof(string), tInfo, pos, (x, y) => ReadString(x, y));
        }
        /// <summary>
        /// STCH Object配列専用なのは、Variant型配列を受け取るため
        /// </summary>
        /// <param name="st"></param>
        /// <param name="tInfo"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        static Array ReadVariantArray(System.IO.Stream st, TypeInfo tInfo, PosData pos)
        {
            // Each element carries its own header and is read by a recursive DeserializeImpl call,
            // so elements may differ in type or be arrays themselves.
            return ReadObjectArray(st, typeof(object), tInfo, pos, (x, y) => DeserializeImpl(x, y));
        }
        /// <summary>
        /// STCH Object配列専用なのは、string型を読み込むときにContainsKeyでエラーになってしまうため
        /// </summary>
        /// <param name="st"></param>
        /// <param name="tInfo"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        static Array ReadDateTimeArray(System.IO.Stream st, TypeInfo tInfo, PosData pos)
        {
            // DateTime is not a primitive type, so the doubles cannot be block-copied and are
            // converted one element at a time.
            return ReadObjectArray(st, typeof(DateTime), tInfo, pos, (x, y) => ReadDateTime(x, y));
        }
        /// <summary>
        /// Each element is a 16-bit VARIANT_BOOL; any non-zero value becomes true, so both -1 and 1
        /// read as true.
        /// </summary>
        static Array ReadBoolArray(System.IO.Stream st, TypeInfo tInfo, PosData pos)
        {
            uint elementNum = GetByteLength(tInfo, 1);

            byte[] byteList = Read(st, GetByteLength(tInfo, 2), pos);
            short[] varboolList = new short[elementNum];
            Buffer.BlockCopy(byteList, 0, varboolList, 0, byteList.Length);
            bool[] boolArr = varboolList.Select(x => x != 0).ToArray();
            Array dest = Array.CreateInstance(typeof(bool), tInfo.length.Select(x => Convert.ToInt32(x)).ToArray());
            // bool is primitive and one byte wide, so copying boolArr.Length bytes fills every
            // element of dest in row-major order.
            Buffer.BlockCopy(boolArr, 0, dest, 0, boolArr.Length);
            return dest;
        }
        /// <summary>
        /// Walks dest in row-major order and takes the next value from src for each position,
        /// matching the order in which the flat decimal list was filled.
        /// </summary>
        static void ReadCYArrayImpl(System.Collections.IEnumerator src, Array dest, List<int> index)
        {
            if (index.Count == dest.Rank)
            {
                //データを設定する
                src.MoveNext();
                dest.SetValue(src.Current, index.ToArray());
            }
            else
            {
                int arrLength = dest.GetLength(index.Count);
                List<int> curList = new List<int>(index);
                curList.Add(0);
                for (int i = 0; i < arrLength; i++)
                {
                    curList[curList.Count - 1] = i;
                    ReadCYArrayImpl(src, dest, curList);
                }
            }
        }
        /// <summary>
        /// Currency is a 64-bit integer scaled by 10000; e.g. a stored 12345 becomes 1.2345m.
        /// decimal is not a primitive type, so the scaled values are placed by the index walk
        /// instead of Buffer.BlockCopy. tInfo is passed by reference but is not changed.
        /// </summary>
        static Array ReadCYArray(System.IO.Stream st, PosData pos, ref TypeInfo tInfo)
        {
            uint elementNum = GetByteLength(tInfo, 1);

            byte[] byteList = Read(st, GetByteLength(tInfo, 8), pos);
            long[] varDecList = new long[elementNum];
            Buffer.BlockCopy(byteList, 0, varDecList, 0, byteList.Length);
            decimal[] decList = varDecList.Select(x => (decimal)x / 10000).ToArray();

            Array dest = Array.CreateInstance(typeof(decimal), tInfo.length.Select(x => Convert.ToInt32(x)).ToArray());
            ReadCYArrayImpl(decList.GetEnumerator(), dest, new List<int>());
            return dest;
        }
        static TypeInfo ReadTypeInfo(System.IO.Stream st, PosData pos)
        {
            // Reads a 2-byte type code and a 2-byte rank, then rank 32-bit lengths. A 2 by 3 array
            // header therefore takes 4 bytes plus two 4-byte lengths, 12 bytes in all.
            byte[] buf = Read(st, 4, pos);
            TypeInfo ret = new TypeInfo();
            ret.vt = BitConverter.ToUInt16(buf, 0);
            ret.rank = BitConverter.ToUInt16(buf, 2);
            ret.length = new uint[ret.rank];
            buf = Read(st, 4u * ret.rank, pos);
            for (int i = 0; i < ret.rank; i++)
            {
                ret.length[i] = BitConverter.ToUInt32(buf, 4 * i);
            }
            return ret;
        }
        static object DeserializeImpl(System.IO.Stream st, PosData pos)
        {
            // Each nesting level of variant arrays recurses back here. This call throws
            // InsufficientExecutionStackException instead of letting deeply nested input overflow
            // the stack.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            TypeInfo tInfo = ReadTypeInfo(st, pos);

            object ret = null;
            // The array flag is a separate bit on the type code; clearing it in the next step
            // leaves the element type.
            bool isArray = (tInfo.vt & (ushort)System.Runtime.InteropServices.VarEnum.VT_ARRAY) != 0;
            if (isArray)
            {
                ushort vt = (ushort)(tInfo.vt & ~(ushort)(System.Runtime.InteropServices.VarEnum.VT_ARRAY));
                // Numeric elements take the raw-copy path; the remaining element types need
                // conversion or per-element reads.
                if (READ_VALUE_TYPE_MAP.ContainsKey(vt))
                {   //int, float, etc...
                    ret = ReadValueArray(st, READ_VALUE_TYPE_MAP[vt], tInfo, pos);
                }
                else
                {
                    switch (vt)
                    {
                        case (ushort)System.Runtime.InteropServices.VarEnum.VT_CY:
                            ret = ReadCYArray(st, pos, ref tInfo);
                            break;
                        case (ushort)System.Runtime.InteropServices.VarEnum.VT_DATE:
                            ret = ReadDateTimeArray(st, tInfo, pos);
                            break;
                        case (ushort)System.Runtime.InteropServices.VarEnum.VT_BSTR:
                            ret = ReadStringArray(st, tInfo, pos);
                            break;
                        case (ushort)System.Runtime.InteropServices.VarEnum.VT_VARIANT:
                            ret = ReadVariantArray(st, tInfo, pos);
                            break;
                        case (ushort)System.Runtime.InteropServices.VarEnum.VT_BOOL:
                            ret = ReadBoolArray(st, tInfo, pos);
                            break;
                        default:
                            throw new System.Runtime.InteropServices.InvalidOleVariantTypeException();
                    }
                }
            }
            else
            {   //according to documentation, read as 1-element lenth array...
                // Scalars must carry rank 1 with a single length of 1, exactly what
                // WriteHeader(st, type, 1) produces. The rank test comes first, so a rank-0 header
                // never indexes an empty length array.
                if (tInfo.rank != 1 || tInfo.length[0] != 1)
                {   // No IMPLEMENTATION
                    throw new System.ArgumentException();
                }
                switch (tInfo.vt)
                {
                    // Empty and null carry no data bytes after the header.
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_EMPTY:
                        ret = null;
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_NULL:
                        ret = DBNull.Value;
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_I1:
                        ret = ReadValue<sbyte>(st, pos);
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_UI1:
                        ret = ReadValue<byte>(st, pos);
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_I2:
                        ret = ReadValue<short>(st, pos);
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_UI2:
                        ret = ReadValue<ushort>(st, pos);
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_I4:
                        ret = ReadValue<int>(st, pos);
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_UI4:
                        ret = ReadValue<uint>(st, pos);
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_I8:
                        ret = ReadValue<long>(st, pos);
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_UI8:
                        ret = ReadValue<ulong>(st, pos);
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_R4:
                        ret = ReadValue<float>(st, pos);
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_R8:
                        ret = ReadValue<double>(st, pos);
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_CY:
                        // Currency is stored as a 64-bit integer times 10000; e.g. 25000 reads as
                        // 2.5m.
                        ret = (decimal)ReadValue<long>(st, pos) / 10000;
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_DATE:
                        ret = ReadDateTime(st, pos);
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_BSTR:
                        ret = ReadString(st, pos);
                        break;
                    case (ushort)System.Runtime.InteropServices.VarEnum.VT_BOOL:
                        // VARIANT_BOOL: zero is false and any other value is true.
                        ret = ReadValue<short>(st, pos) == 0 ? false : true;
                        break;
                    default:
                        throw new System.Runtime.InteropServices.InvalidOleVariantTypeException();
                }
            }
            return ret;
        }
        /// <summary>
        /// VARIANT 型データをバイナリストリームから復元するメソッド。<br></br>
        /// バイナリストリームは先頭の4バイトに(先頭の4バイトを除いた)データ部のバイト数、<br></br>
        /// 続いて各変数の TypeInfo と 変数値 を持った形式になっていなければならない<br></br>
        /// </summary>
        /// <param name="st"></param>
        /// <returns></returns>
        public static object Deserialize(System.IO.Stream st)
        {
            // The 4-byte prefix is read without position tracking because it is not part of the
            // payload it describes.
            byte[] lengthBuf = Read(st, 4, null);
            PosData pos = new PosData();
            pos.Pos = 0;
            pos.Length = BitConverter.ToUInt32(lengthBuf, 0);

            object ret = DeserializeImpl(st, pos);
            // Every declared byte must be consumed: trailing data after the value fails with
            // ArgumentException. A payload that is too short has already failed inside Read.
            if (pos.Length != pos.Pos)
                throw new System.ArgumentException();
            return ret;
        }
        #endregion

        #region Serialize Functions
        /// <summary>
        /// Scalar header: rank 1 with one length, which every caller in this class passes as 1.
        /// </summary>
        static void WriteHeader(System.IO.Stream st, ushort type, uint length)
        {
            WriteHeaderEx(st, type, 1, new uint[] { length });
        }
        /// <summary>
        /// Writes a header whose rank and lengths mirror the shape of arr, using type as given
        /// without adding the array flag.
        /// </summary>
        static void WriteHeader(System.IO.Stream st, ushort type, Array arr)
        {
            List<uint> lengthList = new List<uint>();
            for (int i = 0; i < arr.Rank; i++)
            {
                lengthList.Add((uint)arr.GetLength(i));
            }
            WriteHeaderEx(st, type, (ushort)arr.Rank, lengthList);
        }
        static void WriteHeaderEx(System.IO.Stream st, ushort type, ushort rank, IList<uint> length)
        {
            // A null list is written as the single length 1.
            if (length == null) length = new uint[] { 1 };
            st.Write(BitConverter.GetBytes(type), 0, 2);
            st.Write(BitConverter.GetBytes(rank), 0, 2);
            // One 4-byte entry per list item in host byte order, the layout ReadTypeInfo parses.
            foreach (uint l in length)
                st.Write(BitConverter.GetBytes(l), 0, 4);
        }
        static void WriteString(System.IO.Stream st, string str)
        {
            byte[] arr;
            // Null is written as an empty string (a count of 0 with no bytes), so it reads back as
            // an empty string rather than null. The count is in bytes, not characters: "AB" gives
            // 4 followed by four bytes.
            arr = Encoding.Unicode.GetBytes(str != null ? str : "");
            st.Write(BitConverter.GetBytes((uint)(arr.Length)), 0, 4);
            st.Write(arr, 0, arr.Length);
        }
        /// <summary>
        /// 単一の値変数(数値、datetime、文字列)
        /// </summary>
        /// <param name="st"></param>
        /// <param name="type"></param>
        /// <param name="?"></param>
        static void WriteValue(System.IO.Stream st, Type dataType, ushort type, object value)
        {
            // The value is placed in a one-element array of dataType so Buffer.BlockCopy can take
            // its raw bytes. Callers convert currency, dates and bools to long, double and Int16
            // before calling.
            byte[] byteArr = new byte[Marshal.SizeOf(dataType)];
            Array arr = Array.CreateInstance(dataType, 1);
            arr.SetValue(value, 0);
            Buffer.BlockCopy(arr, 0, byteArr, 0, byteArr.Length);

            WriteHeader(st, type, 1);
            st.Write(byteArr, 0, byteArr.Length);
            return;
        }
        /// <summary>
        /// T1 T2 T3 ...の配列
        /// </summary>
        /// <param name="st"></param>
        /// <param name="type"></param>
        /// <param name="?"></param>
        static void WriteValueArray(System.IO.Stream st, Type dataType, ushort type, Array val)
        {
            // Sets the array flag so the reader takes its array branch.
            type = (ushort)((ushort)System.Runtime.InteropServices.VarEnum.VT_ARRAY | type);
            List<uint> lengthList = new List<uint>();
            for (int i = 0; i < val.Rank; i++) lengthList.Add((uint)val.GetLength(i));
            WriteHeaderEx(st, type, (ushort)val.Rank, lengthList);

            // Byte count is element size times the total element count across all dimensions; e.g.
            // a 2 by 3 double array writes 48 bytes after its header.
            byte[] byteArr = new byte[Marshal.SizeOf(dataType) * val.Length];
            Buffer.BlockCopy(val, 0, byteArr, 0, byteArr.Length);
            st.Write(byteArr, 0, byteArr.Length);
            return;
        }
        /// <summary>
        /// VARIANTまたは文字列の配列の各要素を書き込む
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="st"></param>
        /// <param name="indexList"></param>
        /// <param name="objList">型がOp（shared_ptr）や文字列の配列</param>
        /// <param name="writeAct">ストリームへ書き込むAction</param>
        static void WriteVariantArrayValue<T>(System.IO.Stream st, List<int> indexList, Array objList, Action<System.IO.Stream, T> writeAct)
        {
            // Same row-major index walk as ReadObjectArrayImpl, so elements are written in the
            // order the reader fills them. Each element is cast to T before writeAct receives it.
            if (indexList.Count == objList.Rank)
            {   //自分がいる次元での走査終了時の処理
                writeAct(st, (T)objList.GetValue(indexList.ToArray()));
            }
            else
            {   //自分がいる次元での、この次の次元の配列長を取得し、長さの数だけどんどん深く潜る
                int dataNum = objList.GetLength(indexList.Count);
                List<int> curList = new List<int>(indexList);
                curList.Add(0);
                for (int i = 0; i < dataNum; i++)
                {
                    curList[curList.Count - 1] = i;
                    WriteVariantArrayValue(st, curList, objList, writeAct);
                }
            }
        }
        static void WriteVariantArray(System.IO.Stream st, Array objList)
        {
            // Each element goes through SerializeImpl and so gets its own header. This lets an
            // object array mix types and nest arrays, which ReadVariantArray reads back one by
            // one.
            WriteArrayHeader(st, (ushort)(System.Runtime.InteropServices.VarEnum.VT_VARIANT), objList);
            WriteVariantArrayValue<object>(st, new List<int>(), objList, (wst, x) => SerializeImpl(wst, x));
            return;
        }
        static void WriteArrayHeader(System.IO.Stream st, ushort type, Array objList)
        {
            // Builds the same header as WriteValueArray: the array flag combined with type, then
            // each dimension length.
            List<uint> lengthList = new List<uint>();
            for (int i = 0; i < objList.Rank; i++) lengthList.Add((uint)objList.GetLength(i));
            WriteHeaderEx(st, (ushort)((ushort)(System.Runtime.InteropServices.VarEnum.VT_ARRAY) | type), (ushort)objList.Rank, lengthList);

        }
        static void WriteStringArray(System.IO.Stream st, Array strList)
        {
            WriteArrayHeader(st, (ushort)(System.Runtime.InteropServices.VarEnum.VT_BSTR), strList);
            WriteVariantArrayValue<string>(st, new List<int>(), strList, (wst, x) => WriteString(wst, x));
            return;
        }
        static void WriteCyArray(System.IO.Stream st, Array cyList)
        {
            // Each decimal is multiplied by 10000 and cast to long, dropping any fraction beyond
            // four places toward zero: 1.23456m becomes 12345. A scaled value that does not fit a
            // long throws OverflowException.
            Array conv = ConvertArrayType<decimal, long>(cyList, x => (long)(x * 10000));
            WriteValueArray(st, typeof(long), (ushort)System.Runtime.InteropServices.VarEnum.VT_CY, conv);
            return;
        }
        static void WriteDateTimeArray(System.IO.Stream st, Array arr)
        {
            // Dates become OLE Automation doubles so the block-copy path can write them.
            Array conv = ConvertArrayType<DateTime, double>(arr, x => x.ToOADate());
            WriteValueArray(st, typeof(double), (ushort)System.Runtime.InteropServices.VarEnum.VT_DATE, conv);
            return;
        }
        static void WriteBoolArray(System.IO.Stream st, Array arr)
        {
            // True is written as -1 (all bits set) and false as 0; the reader treats any non-zero
            // value as true.
            Array conv = ConvertArrayType<bool, short>(arr, x => x ? (short)-1 : (short)0);
            WriteValueArray(st, typeof(short), (ushort)System.Runtime.InteropServices.VarEnum.VT_BOOL, conv);
            return;
        }
        /// <summary>
        /// T1 -> T2の配列変換メソッド再帰関数
        /// </summary>
        /// <typeparam name="SrcType"></typeparam>
        /// <typeparam name="DestType"></typeparam>
        /// <param name="src"></param>
        /// <param name="dest"></param>
        /// <param name="indexList"></param>
        /// <param name="convertor"></param>
        static void ConvertArrayImpl<SrcType, DestType>(Array src, Array dest, List<int> indexList, Func<SrcType, DestType> convertor)
        {
            // Visits every index of src in row-major order and stores the converted value at the
            // same index of dest, so the shape is preserved.
            if (indexList.Count == src.Rank)
            {   //自分がいる次元での走査終了時の処理
                dest.SetValue(convertor((SrcType)src.GetValue(indexList.ToArray())), indexList.ToArray());
            }
            else
            {   //自分がいる次元での、この次の次元の配列長を取得し、長さの数だけどんどん深く潜る
                List<int> curList = new List<int>(indexList);
                curList.Add(0);
                int dataNum = src.GetLength(indexList.Count);
                for (int i = 0; i < dataNum; i++)
                {
                    curList[curList.Count - 1] = i;
                    ConvertArrayImpl<SrcType, DestType>(src, dest, curList, convertor);
                }
            }
        }
        /// <summary>
        /// T1 -> T2の配列変換メソッドT2側エントリポイント
        /// </summary>
        /// <typeparam name="SrcType"></typeparam>
        /// <typeparam name="DestType"></typeparam>
        /// <param name="src"></param>
        /// <param name="convertor"></param>
        /// <returns></returns>
        static Array ConvertArrayType<SrcType, DestType>(Array src, Func<SrcType, DestType> convertor)
        {
            // dest gets the lengths of src in every dimension with DestType as its element type,
            // so it can be handed to WriteValueArray.
            List<int> arrLength = new List<int>();
            for (int i = 0; i < src.Rank; i++) arrLength.Add(src.GetLength(i));
            Array dest = Array.CreateInstance(typeof(DestType), arrLength.ToArray());
            ConvertArrayImpl(src, dest, new List<int>(), convertor);

            return dest;
        }
        static Array ConvertToArray(Object obj)
        {
            // Arrays pass through unchanged. Any other object with an IList<T> element type is
            // copied, through the non-generic IList, into a new one-dimensional array of T.
            if (obj is Array)
            {   //直接配列を入れてきている場合
                return (Array)obj;
            }
            Type type = GetArrayType(obj);
            if (type == null)
            {   //IListでもない、配列でもない型を渡している
                throw new System.ArgumentException();
            }
            System.Collections.IList openList = (System.Collections.IList)obj;
            Array retArr = Array.CreateInstance(type, openList.Count);

            openList.CopyTo(retArr, 0);
            return retArr;
        }
        /// <summary>
        /// IList&lt;T&gt; の時のTの型を取得する
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        static Type GetArrayType(Object obj)
        {
            // Returns the element type for arrays, the T of the first IList<T> interface found on
            // any other object, and null otherwise. A string implements no IList<char>, so it
            // reaches the scalar path in SerializeImpl.
            if (obj == null)
            {
                return null;
            }
            else if (obj is Array)
            {
                return obj.GetType().GetElementType();
            }
            else
            {
                var intfType = obj.GetType().GetInterfaces();
                foreach (var intf in intfType)
                {
                    if (intf.IsGenericType && intf.GetGenericTypeDefinition() == typeof(IList<>))
                    {
                        return intf.GetGenericArguments()[0];
                    }
                }
                return null;
            }
        }


        static void SerializeImpl(System.IO.Stream st, Object obj)
        {
            // Null and DBNull are checked first and written as header-only values, VT_EMPTY and
            // VT_NULL, which read back as null and DBNull.Value.
            if (obj == null)
            {
                WriteHeader(st, (ushort)System.Runtime.InteropServices.VarEnum.VT_EMPTY, 1);
                return;
            }
            else if (obj is System.DBNull)
            {
                WriteHeader(st, (ushort)System.Runtime.InteropServices.VarEnum.VT_NULL, 1);
                return;
            }
            // Collections are detected before scalars: a non-null element type means obj is an
            // array or an IList<T>.
            Type arrayElementType = GetArrayType(obj);
            if (arrayElementType != null)
            {   //配列or List<T>を入力している場合
                Array objList = ConvertToArray(obj);

                // Only the exact element types in the map qualify. An array of arrays such as
                // int[][] has element type int[] and ends in the exception below, while the same
                // inner arrays inside an object[] are each written as their own variant.
                if (WRITE_VALUE_TYPE_MAP.ContainsKey(arrayElementType))
                {
                    WriteValueArray(st, arrayElementType, WRITE_VALUE_TYPE_MAP[arrayElementType], objList);
                    return;
                }
                else if (arrayElementType == typeof(decimal))
                {
                    WriteCyArray(st, objList);
                    return;
                }
                else if (arrayElementType == typeof(DateTime))
                {
                    WriteDateTimeArray(st, objList);
                    return;
                }
                else if (arrayElementType == typeof(string))
                {
                    WriteStringArray(st, objList);
                    return;
                }
                else if (arrayElementType == typeof(bool))
                {
                    WriteBoolArray(st, objList);
                    return;
                }
                else if (arrayElementType == typeof(Object))
                {   //型が一意に定まらない（ジェネリクスで型を与えなかった）Op配列（shared_ptr）
                    // An object[] may be multidimensional and is passed as is; a list of objects
                    // becomes a one-dimensional array.
                    if (obj is Array)
                    {
                        WriteVariantArray(st, (Array)obj);
                    }
                    else
                    {
                        WriteVariantArray(st, ((IList<Object>)obj).ToArray());
                    }
                    return;
                }
                else
                {
                    throw new System.Runtime.InteropServices.InvalidOleVariantTypeException();
                }
            }
            else
            {
                Type type = obj.GetType();
                // Exact type match, so boxed numerics map directly to their type codes.
                if (WRITE_VALUE_TYPE_MAP.ContainsKey(type))
                {   //uint16_t, int16_t, etc...
                    WriteValue(st, type, WRITE_VALUE_TYPE_MAP[type], obj);
                    return;
                }
                else if (obj is decimal)
                {   //Decimal (CY)
                    // Scaled by 10000 and truncated to long, as in WriteCyArray; e.g. 2.5m is
                    // written as 25000.
                    WriteValue(st, typeof(long), (ushort)System.Runtime.InteropServices.VarEnum.VT_CY, (long)((decimal)obj * 10000));
                    return;
                }
                else if (obj is DateTime)
                {   //DateTime (DATE)
                    WriteValue(st, typeof(double), (ushort)System.Runtime.InteropServices.VarEnum.VT_DATE, ((DateTime)obj).ToOADate());
                    return;
                }
                else if (obj is String)
                {   //String
                    // The string path writes its own rank-1 header because WriteString writes only
                    // the count and the text.
                    WriteHeader(st, (ushort)System.Runtime.InteropServices.VarEnum.VT_BSTR, 1);
                    WriteString(st, (string)obj);
                    return;
                }
                else if (obj is bool)
                {   //Bool
                    WriteValue(st, typeof(Int16), (ushort)System.Runtime.InteropServices.VarEnum.VT_BOOL, ((bool)obj ? (Int16)(-1) : (Int16)0));
                    return;
                }
                else
                {
                    throw new System.Runtime.InteropServices.InvalidOleVariantTypeException();
                }
            }
    }
        /// <summary>
        /// オブジェクトを受け取り、VARIANT 型データをバイナリストリームへ流すメソッド<br></br>
        /// バイナリストリームは先頭の4バイトに、続く各変数の TypeInfo と 変数値 が流れる形式<br></br>
        /// </summary>
        /// <param name="st"></param>
        /// <returns></returns>
        public static void Serialize(System.IO.Stream st, Object obj)
        {
            // The payload is built in memory first because its byte count must be written before
            // it. The count excludes the 4 prefix bytes, matching what Deserialize compares
            // against Pos.
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                SerializeImpl(ms, obj);
                byte[] buf = ms.ToArray();

                //データ長
                st.Write(BitConverter.GetBytes((UInt32)buf.Length), 0, 4);
                st.Write(buf, 0, buf.Length);
            }
        }
        #endregion
    }

    /// <summary>
    /// Shared by every read in one Deserialize call: Length is the declared payload size and Pos is
    /// the number of bytes claimed so far, which Read advances before reading. Pos never passes
    /// Length, because Read refuses any request that would make it do so.
    /// </summary>
    class PosData
    {
        private uint _pos;
        private uint _length;

        public uint Pos
        {
            get { return _pos; }
            set { _pos = value; }
        }
        public uint Length
        {
            get { return _length; }
            set { _length = value; }
        }
    }
}
