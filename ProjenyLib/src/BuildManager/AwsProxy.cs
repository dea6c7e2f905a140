/*
 * Builds `aws s3 cp` command lines and runs each one through context.Sys.ExecuteAndWait. It covers
 * uploading a directory or a file, downloading a file, and copying one object to another key in
 * the same bucket. Local paths are expanded with context.Vars first, but bucket keys are used as
 * given. Every path, s3 URI and profile goes through QuoteArg, so spaces and quotes stay inside
 * one argument.
 */
using System.Text;
using ProjenyLib.Util;

namespace ProjenyLib.BuildManager
{
    internal static class AwsProxy
    {
        public static void UploadDirectory(this IProjenyContext context, string bucket, string dirPath, string bucketPath,
            string profile = "default", string extraArgs = null)
        {
            // https://docs.aws.amazon.com/cli/latest/reference/s3/cp.html            
            extraArgs = extraArgs ?? string.Empty;
            dirPath = context.Vars.Expand(dirPath);
            // extraArgs is appended without quoting, so it can carry several flags; null becomes
            // empty and leaves only a trailing space. The --recursive flag makes cp copy the whole
            // local tree under the given key prefix.
            string cmd = $"aws s3 cp {QuoteArg(dirPath)} {QuoteArg($"s3://{bucket}/{bucketPath}")} --recursive --profile {QuoteArg(profile)} {extraArgs}";
            context.Sys.ExecuteAndWait(cmd);
        }


        public static void UploadFile(this IProjenyContext context, string bucket, string filePath, string bucketPath)
        {
            filePath = context.Vars.Expand(filePath);
            string cmd = $"aws s3 cp {QuoteArg(filePath)} {QuoteArg($"s3://{bucket}/{bucketPath}")}";
            context.Sys.ExecuteAndWait(cmd);
        }

        public static void DownloadFile(this IProjenyContext context, string bucket, string bucketPath, string outputPath)
        {
            outputPath = context.Vars.Expand(outputPath);
            string cmd = $"aws s3 cp {QuoteArg($"s3://{bucket}/{bucketPath}")} {QuoteArg(outputPath)}";
            context.Sys.ExecuteAndWait(cmd);
        }

        public static void MoveFile(this IProjenyContext context, string bucket, string bucketPathSrc, string bucketPathDest)
        {
            // Both sides are s3 URIs in the same bucket, so no local path is expanded here.
            string cmd = $"aws s3 cp {QuoteArg($"s3://{bucket}/{bucketPathSrc}")} {QuoteArg($"s3://{bucket}/{bucketPathDest}")}";
            context.Sys.ExecuteAndWait(cmd);
        }

        // Wraps a value in quotes so that it is passed as a single command-line argument.
        private static string QuoteArg(string value)
        {
            value = value ?? string.Empty;
            var result = new StringBuilder("\"");
            // Backslashes are counted, not copied, because under the Windows command-line parsing
            // rules their meaning depends on the next character. Before a quote they are doubled
            // and the quote is escaped, so a\"b becomes a\\\"b inside the outer quotes. Before any
            // other character they are kept unchanged.
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    result.Append('\\', backslashes * 2 + 1);
                    result.Append('"');
                }
                else
                {
                    result.Append('\\', backslashes);
                    result.Append(c);
                }

                backslashes = 0;
            }

            // Trailing backslashes are doubled so they do not escape the closing quote; C:\dir\
            // ends up as C:\dir\\ followed by the quote.
            result.Append('\\', backslashes * 2);
            result.Append('"');
            return result.ToString();
        }
    }
}
