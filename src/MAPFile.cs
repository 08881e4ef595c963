/*
 * Builds, loads and saves a binary map of disk sector ranges, in which each record gives a start
 * sector, a size and the record's offset in a contiguous image. Records enter the list only
 * through AddRecord, which places each one right after the earlier ones by advancing a running
 * total, so list order is image order. The file constructor reads the whole file and hands it to
 * ParseMAP, which rebuilds the records through AddRecord. SaveFile writes the list back in the
 * same layout. AlignChains widens records to cluster boundaries, and AddRange splits a sector span
 * into fixed-size records.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace MapWork
{
	public class MAPFile
    {
		/// <summary>
		/// One map entry. In the file it takes 30 fixed bytes, followed by the comment as UTF-16
		/// little-endian text.
		/// </summary>
		public class Record
		{
			public UInt64 VirtualNumber;//смещение данных в файле-образе
			public UInt64 StartSector;//номер начального кластера в разделе
			public UInt64 Size;//размер в байтах
			/// <summary>
			/// Neither read nor written: SaveFile always emits four zero bytes in this slot, and
			/// ParseMAP skips over it.
			/// </summary>
			public UInt32 Zeros = 0;
			/// <summary>
			/// Length of the comment in UTF-16 code units, not bytes. AddRecord overwrites it from
			/// Comment.Length.
			/// </summary>
			public UInt16 CommentLength;
			public String Comment = "";
		}

        uint Count = 0;
		/// <summary>
		/// Running sum of Size over the added records. It is the VirtualNumber that the next added
		/// record receives.
		/// </summary>
		UInt64 VirtualCount = 0;
        List<Record> RecordsList = new List<Record>();
        public uint PartitionStartSector = 0; //для выравнивания блоков по границам кластеров
        public bool AlignFromPartitionStart = false; //выравнивать от начала: true, от начала всего диска: false

        public MAPFile()
		{
		}

		/// <summary>
		/// A file without the marker gives an empty map, and a file that fails mid-parse keeps the
		/// records read before the failure.
		/// </summary>
		public MAPFile(String FileName)
		{
			Byte[] buffer;
			using (FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.ReadWrite))
			{
				buffer = new Byte[fs.Length];
				fs.Read(buffer,0,buffer.Length);
			}
			ParseMAP(ref buffer);
		}

        public bool SaveFile(String FileName)
		{
            System.Text.UnicodeEncoding ue = new System.Text.UnicodeEncoding();
			// Total comment bytes at two per code unit, taken from the stored CommentLength rather
			// than from the text itself.
			UInt32 size = 0;
            foreach (Record Item in RecordsList)
			{
				size += Item.CommentLength * 2u;
			}
            // Layout is an 8-byte header, then for each record 30 bytes plus its comment.
            Byte[] buffer = new Byte[size + (ulong)RecordsList.Count * 30 + 8];
			//begin marker
			buffer[0] = 0xFB;
			buffer[1] = 0xFF;
			buffer[2] = 0xFF;
			buffer[3] = 0xFF;
			//count
			buffer[4] = (byte)(RecordsList.Count & 0xFF);
			buffer[5] = (byte)((RecordsList.Count >> 8) & 0xFF);
			buffer[6] = (byte)((RecordsList.Count >> 16) & 0xFF);
            buffer[7] = (byte)((RecordsList.Count >> 24) & 0xFF);
            UInt32 Record_idx = 8;
            try
            {
                foreach (Record Item in RecordsList)
				{
                    // Each 64-bit field is written byte by byte, least significant first, at
                    // offsets 0, 8 and 16 of the record.
                    buffer[Record_idx] = (byte)(Item.VirtualNumber & 0xFF);
                    buffer[Record_idx + 1] = (byte)(Item.VirtualNumber >> 8 & 0xFF);
                    buffer[Record_idx + 2] = (byte)(Item.VirtualNumber >> 16 & 0xFF);
                    buffer[Record_idx + 3] = (byte)(Item.VirtualNumber >> 24 & 0xFF);
                    buffer[Record_idx + 4] = (byte)(Item.VirtualNumber >> 32 & 0xFF);
                    buffer[Record_idx + 5] = (byte)(Item.VirtualNumber >> 40 & 0xFF);
                    buffer[Record_idx + 6] = (byte)(Item.VirtualNumber >> 48 & 0xFF);
                    buffer[Record_idx + 7] = (byte)(Item.VirtualNumber >> 56 & 0xFF);
                    buffer[Record_idx + 8] = (byte)(Item.StartSector & 0xFF);
                    buffer[Record_idx + 9] = (byte)(Item.StartSector >> 8 & 0xFF);
                    buffer[Record_idx + 10] = (byte)(Item.StartSector >> 16 & 0xFF);
                    buffer[Record_idx + 11] = (byte)(Item.StartSector >> 24 & 0xFF);
                    buffer[Record_idx + 12] = (byte)(Item.StartSector >> 32 & 0xFF);
                    buffer[Record_idx + 13] = (byte)(Item.StartSector >> 40 & 0xFF);
                    buffer[Record_idx + 14] = (byte)(Item.StartSector >> 48 & 0xFF);
                    buffer[Record_idx + 15] = (byte)(Item.StartSector >> 56 & 0xFF);
                    buffer[Record_idx + 16] = (byte)(Item.Size & 0xFF);
                    buffer[Record_idx + 17] = (byte)(Item.Size >> 8 & 0xFF);
                    buffer[Record_idx + 18] = (byte)(Item.Size >> 16 & 0xFF);
                    buffer[Record_idx + 19] = (byte)(Item.Size >> 24 & 0xFF);
                    buffer[Record_idx + 20] = (byte)(Item.Size >> 32 & 0xFF);
                    buffer[Record_idx + 21] = (byte)(Item.Size >> 40 & 0xFF);
                    buffer[Record_idx + 22] = (byte)(Item.Size >> 48 & 0xFF);
                    buffer[Record_idx + 23] = (byte)(Item.Size >> 56 & 0xFF);
                    buffer[Record_idx + 24] = 0;
                    buffer[Record_idx + 25] = 0;
                    buffer[Record_idx + 26] = 0;
                    buffer[Record_idx + 27] = 0;
                    buffer[Record_idx + 28] = (byte)(Item.CommentLength & 0xFF);
                    buffer[Record_idx + 29] = (byte)(Item.CommentLength >> 8 & 0xFF);
					if (Item.CommentLength != 0)
					{
						
						// GetBytes on UnicodeEncoding gives little-endian bytes with no byte-order
						// mark, which matches the Encoding.Unicode decoding in ParseMAP.
						byte[] temp = ue.GetBytes(Item.Comment);
						Array.Copy(temp, 0, buffer, Record_idx + 30, temp.Length);
					}
					// Advancing by the declared length makes the next record start right after
					// this comment.
					Record_idx += 30u + Item.CommentLength * 2u;
				}
				using (FileStream fs = new FileStream(FileName, FileMode.Create, FileAccess.Write))
				{
					fs.Write(buffer, 0, buffer.Length);
				}
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return true;
        }

		/// <summary>
		/// Returns 0 when every stated record was read, 1 when the marker is missing, 2 when the
		/// count is zero, and 3 when reading runs past the buffer or otherwise throws.
		/// </summary>
		private int ParseMAP(ref Byte[] buffer)
		{
			System.Text.Encoding ue = System.Text.Encoding.Unicode;
            if (buffer[0] == 0xFB && buffer[1] == 0xFF && buffer[2] == 0xFF && buffer[3] == 0xFF)
			{
				uint StatedCount = (uint)(buffer[4] | buffer[5] << 8 | buffer[6] << 16 | buffer[7] << 24);
				if (StatedCount == 0)
				{
					return 2;
				}
                try
                {
                    uint i = 8;
                    for (uint j = 0; j < StatedCount; j++)
                    {
                        Record current = new Record();
                        // BitConverter reads in host byte order, which matches the little-endian
                        // output of SaveFile on little-endian machines.
                        current.VirtualNumber = BitConverter.ToUInt64(buffer, (int)i);
                        current.StartSector = BitConverter.ToUInt64(buffer, (int)i + 8);
                        current.Size = BitConverter.ToUInt64(buffer, (int)i + 16);
                        current.CommentLength = (UInt16)(buffer[i + 28] | buffer[i + 29] << 8);
						if (current.CommentLength > 0)
						{
							Byte[] c_buffer = new Byte[current.CommentLength * 2];
							Array.Copy(buffer, i + 30, c_buffer, 0, current.CommentLength * 2);
							current.Comment = ue.GetString(c_buffer);
						}
						i += (UInt32)(30 + current.CommentLength * 2);
						// AddRecord recomputes VirtualNumber from the running total, so the value
						// stored in the file is replaced.
						AddRecord(current);
					}
					return 0;
                }
                catch (Exception)
                {
					return 3;
                }
            }
            return 1;
        }

        /// <summary>
        /// ClusterSize must be nonzero, since both branches take a remainder by it.
        /// </summary>
        public void AlignChains(UInt16 ClusterSize)
        {
            // Example with PartitionStartSector 63 and ClusterSize 8: a record at 100 with size 10
            // has shift (100-63)%8 = 5, so it becomes start 95 with size 15, and is then padded to
            // 16. Its VirtualNumber becomes the sum of the earlier records' sizes.
            if (AlignFromPartitionStart == true)
			{
				VirtualCount = 0;
                foreach (Record currentRecord in RecordsList)
				{
                    uint shift = 0;
                    // Records that start before the partition start are not moved, only padded.
                    if (currentRecord.StartSector >= PartitionStartSector)
                    {
                        shift = (uint)((currentRecord.StartSector - PartitionStartSector) % ClusterSize);
                        if (shift != 0)
                        {
                            currentRecord.StartSector -= shift;
                            currentRecord.Size += shift;
                        }
                    }
                    UInt64 tail = (currentRecord.Size % ClusterSize);
					if (tail != 0)
						/* pad the size to next cluster boundary, */
						currentRecord.Size += (ClusterSize - tail);
					currentRecord.VirtualNumber = VirtualCount;
					VirtualCount += currentRecord.Size;
				}
			}
			else
			{
                // Only sizes are padded here. VirtualNumber and VirtualCount keep their earlier
                // values.
                foreach (Record currentRecord in RecordsList)
                {
                    UInt64 tail = (currentRecord.Size % ClusterSize);
                    if (tail != 0)
                        /* pad the size to next cluster boundary, */
                        currentRecord.Size += (ClusterSize - tail);
                }
            }
		}

        /// <summary>
        /// The caller's object itself is stored and changed, so later edits to it alter the entry
        /// in the list.
        /// </summary>
        public void AddRecord(Record Record)
		{
            Record.CommentLength = (UInt16)Record.Comment.Length;
            Record.VirtualNumber = VirtualCount;
			VirtualCount += Record.Size;
            RecordsList.Add(Record);
            Count++;
        }

        /// <summary>
        /// Covers startLBA up to but not including endLBA. Returns -1 for an empty or reversed
        /// span, and blockSize must be nonzero.
        /// </summary>
        public int AddRange(uint startLBA, uint endLBA, uint blockSize)
        {
            if (startLBA >= endLBA)
                return -1;
            // Example: 0 to 10 with blockSize 4 gives Remain 2, so the loop adds records 0-3 and
            // 4-7, and the block below adds 8-9.
            uint Remain = (endLBA - startLBA) % blockSize;
            
            for (uint i = startLBA; i < endLBA - Remain; i += blockSize)
            {
                Record Current = new Record();
                Current.StartSector = i;
                Current.Size = blockSize;
                Current.Comment = String.Format("{0} - {1}", i, i + blockSize - 1);
                AddRecord(Current);
            }
            if (Remain > 0)
            {
                Record Current = new Record();
                Current.StartSector = (endLBA - Remain);
                Current.Size = Remain;
                Current.Comment = String.Format("{0} - {1}", Current.StartSector, Current.StartSector + Remain - 1);
                AddRecord(Current);
            }
            return 0;
        }
    }
}
