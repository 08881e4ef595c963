using System;
using System.IO;
using MapWork;

namespace MapWorkExample
{
	class Example
	{
		static void Main(String[] args)
		{
			if (args.Length != 1)
			{
				Console.WriteLine("usage: mono Example.exe <output.map>");
				return;
			}
			// sectors 100-119 in blocks of 8, then one record of our own
			MAPFile Map = new MAPFile();
			Map.AddRange(100, 120, 8);
			MAPFile.Record Record = new MAPFile.Record();
			Record.StartSector = 200;
			Record.Size = 5;
			Record.Comment = "200 - 204";
			Map.AddRecord(Record);
			// clusters of 8 sectors, counted from a partition that starts at sector 63
			Map.PartitionStartSector = 63;
			Map.AlignFromPartitionStart = true;
			Map.AlignChains(8);
			Map.SaveFile(args[0]);
			// load it back and save the copy
			String Copy = args[0] + ".copy";
			new MAPFile(args[0]).SaveFile(Copy);
			Console.WriteLine("{0}: {1} bytes", args[0], new FileInfo(args[0]).Length);
			Console.WriteLine("{0}: {1} bytes", Copy, new FileInfo(Copy).Length);
		}
	}
}
