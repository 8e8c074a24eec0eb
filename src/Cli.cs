using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace GaltaLia
{
    /// <summary>명령줄: GaltaLia.exe [옵션] 압축파일...</summary>
    internal static class Cli
    {
        const string Usage =
            "쓰는 법: GaltaLia.exe [옵션] 압축파일...\n" +
            "  -o 폴더                 풀 곳(없으면 압축 파일이 있는 폴더)\n" +
            "  --smart | --folder | --here   알아서 풀기(기본) | 압축 이름 폴더에 | 바로 그 자리에\n" +
            "  -p 암호                 암호\n" +
            "  --overwrite | --skip | --rename   같은 이름이 있을 때(없으면 건너뜀)\n" +
            "  --threads N             ZIP 을 풀 때 쓸 스레드 수\n" +
            "  --test                  풀지 않고 검사만\n" +
            "  --libarchive            libarchive 로만 풀기\n" +
            "  --no-tar                Windows tar 빠른 길을 쓰지 않기\n" +
            "  --own-7z | --own-rar    7z·RAR4 를 보따리 엔진으로 풀기\n" +
            "  --no-zone               인터넷에서 받은 표시를 풀린 파일에 붙이지 않기";

        /// <summary>0: all extracted; 1: an archive or an entry failed; 2: usage error or no archive.</summary>
        public static int Run(string[] args)
        {
            var o = new ExtractOptions { Mode = ExtractMode.Smart, Conflict = ConflictAction.Ask };
            var files = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                switch (a)
                {
                    case "-o": if (++i >= args.Length) return Bad("-o 뒤에 폴더가 없습니다."); o.DestRoot = args[i]; break;
                    case "-p": if (++i >= args.Length) return Bad("-p 뒤에 암호가 없습니다."); o.Password = args[i]; break;
                    case "--threads":
                        if (++i >= args.Length || !int.TryParse(args[i], out o.Threads) || o.Threads < 1)
                            return Bad("--threads 뒤에는 1 이상의 수를 적어 주세요.");
                        break;
                    case "--smart": o.Mode = ExtractMode.Smart; break;
                    case "--folder": o.Mode = ExtractMode.Folder; break;
                    case "--here": o.Mode = ExtractMode.Here; break;
                    case "--overwrite": o.Conflict = ConflictAction.Overwrite; break;
                    case "--skip": o.Conflict = ConflictAction.Skip; break;
                    case "--rename": o.Conflict = ConflictAction.Rename; break;
                    case "--test": o.TestOnly = true; break;
                    case "--libarchive": o.ForceLibArchive = true; break;
                    case "--no-tar": o.NoTar = true; break;
                    case "--own-7z": o.Own7z = true; break;
                    case "--own-rar": o.OwnRar = true; break;
                    case "--no-zone": o.PropagateZone = false; break;
                    default:
                        if (a.StartsWith("-") && a.Length > 1) return Bad("모르는 옵션입니다: " + a);
                        files.Add(a);
                        break;
                }
            }
            if (files.Count == 0) return Bad("풀 압축 파일을 적어 주세요.");
            foreach (var f in files)
                if (!File.Exists(f)) { Console.Error.WriteLine("압축 파일이 없습니다: " + f); return 2; }

            int code = 0;
            foreach (var f in files)
            {
                string name = Path.GetFileName(f);
                Console.WriteLine(name);
                try
                {
                    var r = Extractor.Run(f, o, null, new ExtractProgress(), CancellationToken.None);
                    Console.WriteLine(o.TestOnly ? "  검사만 했어요(쓴 파일 없음)" : "  풀어 둔 곳: " + r.OutputPath);
                    Console.WriteLine("  엔진: " + r.Engine);
                    Console.WriteLine("  파일 " + r.Files + "개 · 폴더 " + r.Dirs + "개 · 건너뜀 " + r.Skipped + "개 · " + ConflictDialog.Human(r.Bytes));
                    if (r.Failed.Count > 0)
                    {
                        code = 1;
                        Console.WriteLine("  풀지 못한 것 " + r.Failed.Count + "개:");
                        foreach (var x in r.Failed) Console.WriteLine("    " + x);
                    }
                    if (r.Warnings.Count > 0)
                    {
                        Console.WriteLine("  알림 " + r.Warnings.Count + "건:");
                        foreach (var w in r.Warnings) Console.WriteLine("    " + w);
                    }
                }
                catch (OperationCanceledException ex)
                {
                    code = 1;
                    Console.WriteLine("  그만뒀어요: " + ex.Message);
                }
                catch (Exception ex)
                {
                    code = 1;
                    Console.WriteLine("  풀지 못했어요 — " + ex.Message);
                }
            }
            return code;
        }

        static int Bad(string why)
        {
            Console.Error.WriteLine(why);
            Console.Error.WriteLine(Usage);
            return 2;
        }
    }
}
