using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LorreTro.Migration.Storage
{
    /// <summary>
    /// Converts a virtual hard disk file into another format by running "qemu-img convert" on this
    /// machine (Debian package qemu-utils); both paths must be reachable from here.
    /// </summary>
    public sealed class DiskManager
    {
        private const string converterTool = "qemu-img";

        // qemu-img -p writes "    (12.34/100%)" and a carriage return for each step.
        private static readonly Regex progressPattern = new Regex(@"\((\d+)(\.\d+)?/100%\)");

        private readonly string host;

        public DiskManager(string host)
        {
            this.host = host;
        }

        /// <summary>
        /// The credentials are those of the host that owns the share paths; the tool runs here under
        /// this process' account, so they are not used.
        /// </summary>
        public DiskManager(string host, string user, string password)
            : this(host)
        {
        }

        /// <summary>
        /// Accepts VMDK, VHD or VHDX as source and writes VHD or VHDX, fixed or dynamic as the target
        /// format says; an existing target is overwritten, the source is kept. Returns false, with the
        /// reason traced, on failure or cancellation, leaving no target behind.
        /// </summary>
        public bool Convert(DiskFormat fromFormat, DiskFormat toFormat, string sourcePath, string targetPath,
            BackgroundWorker worker)
        {
            string inputFormat = GetToolFormat(fromFormat);
            string outputFormat = GetToolFormat(toFormat);

            if (inputFormat == null || outputFormat == null || outputFormat == "vmdk")
            {
                Tracer.TraceError("DiskManager.Convert: conversion from {0} to {1} is not supported.", fromFormat, toFormat);
                return false;
            }

            if (String.IsNullOrEmpty(sourcePath) || String.IsNullOrEmpty(targetPath))
            {
                Tracer.TraceError("DiskManager.Convert: invalid source or target path.");
                return false;
            }

            string source = ToLocalPath(sourcePath, false);
            string target = ToLocalPath(targetPath, true);

            if (!File.Exists(source))
            {
                Tracer.TraceError("DiskManager.Convert: source disk '{0}' not found.", source);
                return false;
            }

            string options = (toFormat == DiskFormat.VHD_THICK || toFormat == DiskFormat.VHDX_THICK) ?
                "subformat=fixed" : "subformat=dynamic";

            // Without force_size a VHD takes the nearest CHS geometry instead of the source's size.
            if (outputFormat == "vpc")
            {
                options += ",force_size=on";
            }

            var startInfo = new ProcessStartInfo(converterTool,
                String.Format(CultureInfo.InvariantCulture, "convert -p -f {0} -O {1} -o {2} \"{3}\" \"{4}\"",
                inputFormat, outputFormat, options, source, target));
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            string message = String.Format("Converting {0}...", Path.GetFileName(source));
            var errorText = new StringBuilder();
            int lastPercent = -1;

            Tracer.TraceInformation("DiskManager.Convert: {0} {1} (for host {2})", converterTool, startInfo.Arguments, host);

            using (var process = new Process())
            {
                process.StartInfo = startInfo;
                process.OutputDataReceived += (sender, e) =>
                {
                    Match match = e.Data == null ? null : progressPattern.Match(e.Data);
                    if (match == null || !match.Success || worker == null || !worker.WorkerReportsProgress)
                    {
                        return;
                    }

                    int percent = Int32.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        worker.ReportProgress(percent, message);
                    }
                };
                process.ErrorDataReceived += (sender, e) =>
                {
                    lock (errorText)
                    {
                        errorText.Append(e.Data).Append(' ');
                    }
                };

                if (worker != null && worker.CancellationPending)
                {
                    Tracer.TraceError("DiskManager.Convert: canceled before converting '{0}'.", source);
                    return false;
                }

                try
                {
                    process.Start();
                }
                catch (Exception ex)
                {
                    Tracer.TraceError("DiskManager.Convert: failed to start {0}: {1}", converterTool, ex.Message);
                    return false;
                }

                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                while (!process.WaitForExit(200))
                {
                    if (worker != null && worker.CancellationPending)
                    {
                        Tracer.TraceError("DiskManager.Convert: canceled, ending {0} (process {1}).", converterTool, process.Id);
                        try
                        {
                            Process.GetProcessById(process.Id).Kill();
                        }
                        catch (Exception ex)
                        {
                            // it has ended by itself meanwhile
                            Tracer.TraceVerbose("DiskManager.Convert: {0}", ex.Message);
                        }

                        process.WaitForExit();
                        DeleteTarget(target);
                        return false;
                    }
                }

                // waits for the redirected output to be read to its end
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    lock (errorText)
                    {
                        Tracer.TraceError("DiskManager.Convert: {0} failed with code {1}: {2}", converterTool, process.ExitCode, errorText);
                    }
                    DeleteTarget(target);
                    return false;
                }
            }

            Tracer.TraceInformation("DiskManager.Convert: '{0}' converted to '{1}'.", source, target);
            return true;
        }

        private static void DeleteTarget(string target)
        {
            if (File.Exists(target))
            {
                File.Delete(target);
            }
        }

        private static string GetToolFormat(DiskFormat format)
        {
            switch (format)
            {
                case DiskFormat.VMDK_THICK:
                case DiskFormat.VMDK_THIN:
                    return "vmdk";
                case DiskFormat.VHD_THICK:
                case DiskFormat.VHD_THIN:
                    return "vpc";
                case DiskFormat.VHDX_THICK:
                case DiskFormat.VHDX_THIN:
                    return "vhdx";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Callers join paths with '\', which is no separator on Linux: there it is read as one where
        /// that names an existing source (or target folder), else the name is kept as written (Mono
        /// without MONO_IOMAP keeps it). Paths are made absolute, so that qemu-img reads no protocol
        /// prefix from a colon.
        /// </summary>
        private static string ToLocalPath(string path, bool isTarget)
        {
            string local = Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
            bool found = isTarget ? Directory.Exists(Path.GetDirectoryName(local)) : File.Exists(local);
            return found ? local : Path.GetFullPath(path);
        }
    }
}
