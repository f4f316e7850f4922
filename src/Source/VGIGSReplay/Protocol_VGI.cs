/*
 * Defines a binary message format in which every message begins with a packed 12-byte VGI_HEADER
 * holding a signature, a payload size and a message id, followed by a payload. It also lists the
 * command codes, option values and payload structures. Utils.StructToByte and ByteToStruct marshal
 * such structures, so field order and Pack = 1 fix the byte layout exactly. VGICodeToStr maps a
 * numeric id back to the name of its COMMAND_ constant by reflection.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BraroRio
{
    public static class Protocol_VGI
    {
        /// <summary>
        /// Pack = 1 removes padding, so the header is exactly three 4-byte fields, 12 bytes, in
        /// this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VGI_HEADER
        {
            public uint Signature;
            public uint nSize;
            public uint nIDOM;
        }

        /// <summary>
        /// Template for new headers; copy it, then set nSize and nIDOM, as the dose table
        /// constructor does.
        /// </summary>
        public static readonly VGI_HEADER VGI_HEADER_INIT = new VGI_HEADER { Signature = 1195790422u, nSize = 0, nIDOM = 0 };

        // Commands (VXVue to the console)
        public const uint COMMAND_GET_FOCUS = 1;
        public const uint COMMAND_SET_FOCUS = 2;
        public const uint COMMAND_GET_KV = 3;
        public const uint COMMAND_SET_KV_UP = 4;
        public const uint COMMAND_SET_KV_DOWN = 5;
        public const uint COMMAND_GET_MA = 6;
        public const uint COMMAND_SET_MA_UP = 7;
        public const uint COMMAND_SET_MA_DOWN = 8;
        public const uint COMMAND_GET_MS = 9;
        public const uint COMMAND_SET_MS_UP = 10;
        public const uint COMMAND_SET_MS_DOWN = 11;
        public const uint COMMAND_GET_MAS = 12;
        public const uint COMMAND_SET_MAS_UP = 13;
        public const uint COMMAND_SET_MAS_DOWN = 14;
        public const uint COMMAND_GET_DENSITY = 15;
        public const uint COMMAND_SET_DENSITY_UP = 16;
        public const uint COMMAND_SET_DENSITY_DOWN = 17;
        public const uint COMMAND_GET_DOSEMODE = 18;
        public const uint COMMAND_SET_DOSEMODE = 19;
        public const uint COMMAND_GET_AEC_FIELD = 20;
        public const uint COMMAND_SET_AEC_FIELD = 21;
        public const uint COMMAND_GET_AEC_FILM = 22;
        public const uint COMMAND_SET_AEC_FILM = 23;
        public const uint COMMAND_GET_DAP_STATUS = 24;
        public const uint COMMAND_RESET_DAP = 25;
        public const uint COMMAND_GET_FUNCTION = 26;
        public const uint COMMAND_RESET_ERROR = 27;
        public const uint COMMAND_GET_RECEPTOR = 28;
        public const uint COMMAND_LIST_RECEPTOR = 29;
        public const uint COMMAND_SET_RECEPTOR = 30;
        public const uint COMMAND_SET_DOSE = 31;
        public const uint COMMAND_GET_HU = 32;
        public const uint COMMAND_GET_STATUS = 33;
        public const uint COMMAND_GET_GUI_INFO = 34;
        /// <summary>
        /// The codes are not contiguous: 1 to 34, then 62 to 70, then 256, 257, 259 and 260.
        /// </summary>
        public const uint COMMAND_SET_PREPARATION = 62;
        public const uint COMMAND_SET_EXPOSURE = 63;
        public const uint COMMAND_CLOSE = 64;
        public const uint COMMAND_EXIT = 65;
        public const uint COMMAND_SET_BODY_SIZE = 66;
        public const uint COMMAND_SET_CM_SIZE = 67;
        public const uint COMMAND_GET_BODY_SIZE = 68;
        public const uint COMMAND_GET_CM_SIZE = 69;
        public const uint COMMAND_EXPOSURED_DOSE = 70;
        public const uint COMMAND_SET_APR = 256;
        public const uint COMMAND_GET_APR = 257;
        public const uint COMMAND_SET_DENSITY = 259;
        public const uint COMMAND_GET_DOSE_TABLE = 260;

        public static class VGI_FOCUS_SET
        {
            public const byte FOCAL_S = 0;
            public const byte FOCAL_L = 1;
        }

        public const byte DOSE_MODE_2P = 2;

        /// <summary>
        /// The chamber values are distinct powers of two, so they can be OR-ed; for example, left
        /// and right give 1 | 4 = 5. AEC_CHAMBER shares the value 1 with AEC_CHAMBER_L.
        /// </summary>
        public const uint AEC_NO_CHAMBER = 0;
        public const uint AEC_CHAMBER = 1;
        public const uint AEC_CHAMBER_L = 1;
        public const uint AEC_CHAMBER_CENTER = 2;
        public const uint AEC_CHAMBER_R = 4;

        /// <summary>
        /// Bit flags for VGI_COMMAND_SET_DOSE.validFields, marking which values count; kvp and mas
        /// together give 0x01 | 0x08 = 0x09.
        /// </summary>
        public const byte DOSE_KVP_VALID = 0x01;
        public const byte DOSE_MA_VALID = 0x02;
        public const byte DOSE_MS_VALID = 0x04;
        public const byte DOSE_MAS_VALID = 0x08;

        public const byte VGI_GUIOPTION_SET_2D = 1;

        public static class VGI_GENERATOR_STATUS
        {
            public const byte GENERATOR_STAND_BY = 1;
            public const byte GENERATOR_READY = 2;
        }

        public static class VGI_GENERATOR_EXPOSURE_STATUS
        {
            public const byte EXPOSURE_STATUS_READY = 0;
            public const byte EXPOSURE_STATUS_BEAM_ON = 2;
        }

        public static class VGI_GENERATOR_ERROR
        {
            public const byte ERROR_CLEAR = 1;
            public const byte ERROR_NEED_REBOOT = 2;
        }

        /// <summary>
        /// Takes 13 bytes packed: 12 for the header plus one for the focal spot, FOCAL_S or
        /// FOCAL_L.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VGI_COMMAND_SET_FOCUS
        {
            public VGI_HEADER head;
            public byte bFocalSpot;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VGI_COMMAND_SET_DENSITY
        {
            public VGI_HEADER head;
            /// <summary>
            /// Signed, so the value ranges from -128 to 127.
            /// </summary>
            public sbyte densityValue;
        }

        /// <summary>
        /// Takes 17 bytes packed: the header, one type byte, then the 4-byte chamber mask with no
        /// gap before it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VGI_COMMAND_SET_AEC_FIELD
        {
            public VGI_HEADER head;
            public byte type;
            public uint aecFieldValue;
        }

        /// <summary>
        /// Takes 38 bytes packed: 12 header + 1 + 4 + 8 + 8 + 4 + 1, so the doubles start at the
        /// unaligned offsets 17 and 25.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VGI_COMMAND_SET_DOSE
        {
            public VGI_HEADER head;
            public byte validFields;
            public int kvp;
            public double ma;
            public double mas;
            public int ms;
            public byte focus;
        }

        /// <summary>
        /// Unlike the packed structures, this one and the two after it hold a string or arrays,
        /// whose values are references rather than inline data.
        /// </summary>
        public struct VGI_COMMAND_SET_RECEPTOR
        {
            public VGI_HEADER head;
            public string receptor;
        }

        public struct VGI_COMMAND_SET_APR
        {
            public VGI_HEADER head;
            public byte doseMode;
            public int kvp;
            public double ma;
            public double ms;
            public double mas;
            public int focus;
            public int aecField;
            public double density;
            public byte filmSpeed;
            public string receptor;
        }

        public struct VGI_NOTIFY_DOSE_TABLE
        {
            public VGI_HEADER head;
            public int minKvp;
            public int maxKvp;
            public int msTableSize;
            public float[] msTable;
            public int densityTableSize;
            public int[] densityTable;
            public int maTableSize;
            public float[] maTable;
            public int masTableSize;
            public float[] masTable;

            /// <summary>
            /// Stores the tables and sizes as given; nSize is derived from the size arguments, not
            /// from the arrays' lengths.
            /// </summary>
            public VGI_NOTIFY_DOSE_TABLE(int minKvp, int maxKvp, int msTableSize, float[] msTable, int densityTableSize, int[] densityTable,
                                         int maTableSize, float[] maTable, int masTableSize, float[] masTable)
            {
                this.minKvp = minKvp;
                this.maxKvp = maxKvp;
                this.msTableSize = msTableSize;
                this.msTable = msTable;
                this.densityTableSize = densityTableSize;
                this.densityTable = densityTable;
                this.maTableSize = maTableSize;
                this.maTable = maTable;
                this.masTableSize = masTableSize;
                this.masTable = masTable;

                head = VGI_HEADER_INIT;
                // 261 is the message id; it matches no COMMAND_ constant, so VGICodeToStr returns
                // "261" for it. For nSize, tables of 3 ma, 2 mas, 4 ms and 5 density entries give
                // 4 * (6 + 14) = 80, a count that leaves out the 12-byte header.
                head.nIDOM = 261;

                // minKvp, maxKvp and the four table sizes, then every entry of the tables: 4 bytes each
                head.nSize = Convert.ToUInt32(4 * (6 + maTableSize + masTableSize + msTableSize + densityTableSize));
            }
        }

        /// <summary>
        /// Scans the class's public static fields and returns the name of the first COMMAND_ field
        /// whose value equals nCode; fields of the nested classes are not searched.
        /// </summary>
        public static string VGICodeToStr(uint nCode)
        {
            foreach (FieldInfo pkField in typeof(Protocol_VGI).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                // The name test runs first, so the uint cast applies only to COMMAND_ fields, all
                // of which are uint; a field such as VGI_HEADER_INIT would fail the cast.
                if (pkField.Name.StartsWith("COMMAND_") && (uint)pkField.GetValue(null) == nCode)
                {
                    return pkField.Name;
                }
            }
            // An unknown code such as 35 comes back as its decimal text.
            return nCode.ToString();
        }
    }
}
