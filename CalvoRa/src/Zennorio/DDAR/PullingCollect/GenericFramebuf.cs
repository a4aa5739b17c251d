using System;
using System.Linq;
using System.Collections.Generic;
using Nito.Collections;
using Zennorio.DDAR.DataTypes;

namespace Zennorio.DDAR.PullingCollect
{
    class GenericFramebuf
    {
        /// <summary>
        /// The cap is applied to the collected frame, so a frame reaching 255 bytes is dropped
        /// rather than read further.
        /// </summary>
        const int FRAMEBUF_MAX_LENGTH = 255; // assumed to never exceed this number since length is a byte = [0, 255]
        public const int FRAMEBUF_MIN_LENGTH = 7;
        public const int FRAMEBUF_TOTAL_LENGTH_INDEX = 3;
        public const int FRAMEBUF_DEVICEID_INDEX = 2;
        public const int CU2_UART_NUM_INDEX = 5;

        // Alias-methods, could be used to make code more human readable
        public static bool IsCentralUnit2PayloadFrame(List<byte> frame)
        {
            if (!TryGetHeading(frame, out (byte, byte) heading))
            {
                return false;
            }
            // The non-short-circuit & is fine here because both sides are plain comparisons with
            // no side effects.
            return (heading.Item1 == 0xA0) & (heading.Item2 == 0b10); // '0b10' is the message-type for CU2 payload frame
        }

        public static bool IsCentralUnit2MetaFrame(List<byte> frame)
        {
            if (!TryGetHeading(frame, out (byte, byte) heading))
            {
                return false;
            }
            return (heading.Item1 == 0xA0) & (heading.Item2 == 0b11); // '0b11' is the message-type for CU2 meta frame
        }

        public static bool IsLdcDataFrame(List<byte> frame)
        {
            if (!TryGetHeading(frame, out (byte, byte) heading))
            {
                return false;
            }
            return (heading.Item1 == 0xA0) & (heading.Item2 == 0b00); // '0b00' is the message-type for a payload/data frame
        }

        public static bool IsLdcMetaFrame(List<byte> frame)
        {
            if (!TryGetHeading(frame, out (byte, byte) heading))
            {
                return false;
            }
            return (heading.Item1 == 0xA0) & (heading.Item2 == 0b01); // '0b01' is the message-type for a meta frame
        }

        public static bool TryGetPayloadAndId(List<byte> frame, out byte[] payload, out byte device_id)
        {
            // 255 marks failure because no real device id is read when the frame is too short.
            device_id = FRAMEBUF_MAX_LENGTH; // invalid id
            payload = null;
            if (frame.Count < FRAMEBUF_MIN_LENGTH)
            {
                return false;
            }

            // Payload is all bytes after the length byte and before CRC
            payload = frame.Skip(CU2_UART_NUM_INDEX - 1).Take(frame.Count - 6).ToArray();
            device_id = frame[FRAMEBUF_DEVICEID_INDEX];
            return true;
        }

        public static bool TryGetHeading(List<byte> frame, out (byte, byte) heading)
        {
            heading = (0, 0);
            if (frame.Count < 2)
            {
                return false;
            }
            heading.Item1 = frame[0];
            heading.Item2 = frame[1];
            return true;
        }

        private bool IsCrcOk(List<byte> frame)
        {
            if (frame.Count < FRAMEBUF_MIN_LENGTH)
            {
                // Cant't be an OK frame if it doesn't have a CRC at all
                return false;
            }

            // Compute the CRC of the frame, without the CRC
            ushort computed = CRC16.ComputeChecksum(frame, 0, frame.Count - 2);

            // Retrieve the CRC from the frame
            byte highCrc = frame[frame.Count - 1];
            byte lowCrc = frame[frame.Count - 2];
            // The CRC is stored low byte first: low 0x34 then high 0x12 gives 0x1234.
            ushort embedded = (ushort)((highCrc << 8) | lowCrc);

            return computed == embedded;
        }

        private bool IsIncomplete(List<byte> frame)
        {
            if (frame.Count < FRAMEBUF_MIN_LENGTH)
            {
                // can't be a complete frame if it has less than FRAMEBUF_MIN_LENGTH bytes
                return true;
            }

            int indicatedLength = frame[FRAMEBUF_TOTAL_LENGTH_INDEX];
            // The length byte counts the whole frame, header and CRC included, so the frame is
            // done once Count reaches it.
            return (frame.Count < indicatedLength);
        }

        public bool IsValidHeader(byte b)
        {
            // Any byte with high nibble 0xA, from 0xA0 to 0xAF, may start a frame.
            return ((b & 0b1111_0000) == 0b1010_0000);
        }

        private List<byte> frame = new List<byte>();
        private Deque<byte> dequeue = new Deque<byte>();

        /// <summary>
        /// Adds a span of bytes to the storage. This data may or may not contain zero or more frames.
        /// </summary>
        /// <param name="rawBytes">The data.</param>
        public void AddBytes(IReadOnlyList<byte> rawBytes)
        {
            foreach (byte b in rawBytes)
            {
                dequeue.AddToBack(b);
            }
        }

        /// <summary>
        /// Attempts to retrieve the next available frame from the storage, as if by logical dequeue operation.
        /// Data, that doesn't belong to the vacant frame, may or may not be retrieved.
        /// The quantity of stored data can only decrease after this call.
        /// 
        /// Possible data loss inbetween the calls of this method happens when the amount of retrieved data does not belong to a frame -
        /// i.e. doesn't match any valid serial frame format.
        /// </summary>
        /// <param name="completeFrame">The complete frame.</param>
        /// <returns><c>true</c> if the storage contained a complete frame, otherwise <c>false</c>.</returns>
        public bool TryGetNextFrame(out List<byte> completeFrame)
        {
            completeFrame = null;

            while (dequeue.Count > 0)
            {
                // Checked before taking the next byte, so a frame never grows past 255 entries.
                if (frame.Count >= FRAMEBUF_MAX_LENGTH)
                {
                    // Drop the current frame being inspected, because 255 is the maximum length(0-255)
                    frame.Clear();
                }

                byte incomingByte = dequeue.RemoveFromFront();

                // Bytes before a header are discarded for good; this is where data loss between
                // frames happens.
                if (frame.Count == 0 && !IsValidHeader(incomingByte))
                {
                    // we're not in the middle of a frame; perhaps we seek the beginning of one
                    // The first byte in received buffer is skipped, it's not recognized as a valid header or the first byte of a frame
                    continue;
                }
                else if (frame.Count == 0 && IsValidHeader(incomingByte))
                {
                    frame.Add(incomingByte);
                    continue;
                }
                else
                {
                    // The byte is added if it's not the first one of a frame
                    frame.Add(incomingByte);
                }

                // Check if current frame is complete or not
                if (IsIncomplete(frame))
                {
                    continue;
                }

                // Copy frame, and return it.
                if (IsCrcOk(frame))
                {
                    // We've reached the end of a complete and valid frame
                    completeFrame = new List<byte>();
                    // A copy is returned so clearing the working buffer does not change what the
                    // caller holds.
                    completeFrame.AddRange(frame);

                    frame.Clear();
                    return true;
                }
                else
                {
                    // Bad CRC: drop the header byte and push the rest back to resynchronise
                    for (int i = frame.Count - 1; i > 0; i--)
                    {
                        dequeue.AddToFront(frame[i]);
                    }

                    frame.Clear();
                }
            }

            return false;
        }
    }
}
