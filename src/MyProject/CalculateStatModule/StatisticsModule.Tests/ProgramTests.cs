/*
 * Tests that run the built program in its own dotnet process on files in a temporary folder,
 * checking exit codes, console output and the CSV files it writes. Each test instance gets a fresh
 * folder when its field is initialised, and Dispose deletes that folder. Write creates the input
 * files, Run starts the program with that folder as its working directory, and Read loads what the
 * program produced.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Shift.StatisticsModule.Tests
{
	/// <summary>
	/// Runs the built program as its users do, on pipe-delimited files in a temporary folder.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so tests never see each other's files.
		/// </summary>
		private readonly string Root = Directory.CreateTempSubdirectory( "stats" ).FullName;

		public void Dispose()
		{
			Directory.Delete( Root, true );
		}

		/// <summary>
		/// Starts StatisticsModule.dll in the temporary folder; returns its exit code and console output.
		/// </summary>
		private (int Code, string Output) Run( params string[] args )
		{
			var start = new ProcessStartInfo( "dotnet" ) { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
			start.ArgumentList.Add( typeof( Program ).Assembly.Location );
			foreach ( var arg in args )
			{
				start.ArgumentList.Add( arg );
			}
			using ( var process = Process.Start( start ) )
			{
				// Stderr is read asynchronously while stdout is read to the end, so neither pipe
				// can fill up and stall the child process.
				var error = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return ( process.ExitCode, output + error.Result );
			}
		}

		private void Write( string file, string text )
		{
			var path = Path.Combine( Root, file );
			// Creates parent folders such as "in", so tests can pass nested paths directly.
			Directory.CreateDirectory( Path.GetDirectoryName( path ) );
			File.WriteAllText( path, text );
		}

		private string[] Read( string file )
		{
			return File.ReadAllLines( Path.Combine( Root, file ) );
		}

		[Fact]
		public void CountsHeader1ValuesOfEachFileMostFrequentFirst()
		{
			// a short line, a value with a comma, and a file name with a dot that starts like a.txt
			Write( "in/a.txt", "Id|Header1|Other\n1|x|p\n2|y|q\n3\n4|x|r\n5|u,v|s\n" );
			Write( "in/a.old.txt", "Header1|Id\nw|1\nz|2\nz|3\nz|4\n" );

			Assert.Equal( 0, Run( "in", "out" ).Code );
			// x occurs twice and y once, and "u,v" is quoted because it contains a comma. The row
			// "3" has no Header1 value and adds nothing.
			Assert.Equal( new[] { "x,2", "y,1", "\"u,v\",1" }, Read( "out/a_Header1.csv" ) );
			Assert.Equal( new[] { "z,3", "w,1" }, Read( "out/a.old_Header1.csv" ) );
		}

		[Fact]
		public void OneArgumentWritesBesideInputAndNoneUsesDefaultFolders()
		{
			Write( "data/a.txt", "Header1\nx\n" );
			Write( "OriginalData/a.txt", "Header1\ny\n" );

			// With one argument, output goes beside the input. With none, the program reads
			// OriginalData and writes Stats.
			Assert.Equal( 0, Run( "data" ).Code );
			Assert.Equal( new[] { "x,1" }, Read( "data/a_Header1.csv" ) );
			Assert.Equal( 0, Run().Code );
			Assert.Equal( new[] { "y,1" }, Read( "Stats/a_Header1.csv" ) );
		}

		[Fact]
		public void SkipsEmptyFilesAndFilesWithoutFieldsToCountAndLogsToConsole()
		{
			Write( "in/empty.txt", "" );
			Write( "in/other.txt", "Id|Name\n1|x\n" );
			Write( "in/good.txt", "Header1\nx\n" );

			var (code, output) = Run( "in" );
			Assert.Equal( 0, code );
			// Only good.txt yields a CSV, so the skipped files leave no output behind.
			Assert.Equal( new[] { Path.Combine( Root, "in", "good_Header1.csv" ) }, Directory.GetFiles( Path.Combine( Root, "in" ), "*.csv" ) );
			Assert.Contains( "=== Northwind Labs Statistics Module starting ===", output );
			Assert.Contains( "Finished writing file", output );
			Assert.Contains( "The file empty.txt is empty.", output );
			Assert.Contains( "other.txt does not contain fields to count", output );
			Assert.DoesNotContain( "log4net:ERROR", output );
		}

		[Theory]
		[InlineData( 1, "FATAL Wrong syntax", "a", "b", "c" )]
		[InlineData( 2, "Failed to create output folder.", "in", "blocker/out" )]
		[InlineData( 255, "Unhandled exception in Statistics module.", "missing", "out" )]
		public void FailuresExitWithTheirCodeAndLogWhy( int code, string message, params string[] args )
		{
			// A plain file named blocker makes the output folder "blocker/out" impossible to
			// create, which leads to exit code 2.
			Write( "blocker", "" );

			var result = Run( args );
			Assert.Equal( code, result.Code );
			Assert.Contains( message, result.Output );
		}
	}
}
