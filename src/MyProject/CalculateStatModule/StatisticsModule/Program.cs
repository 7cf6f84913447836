/*
 * Counts how often each distinct value appears in selected columns of pipe-delimited .txt files
 * and writes one CSV of value,count pairs per file and column, highest count first. Main wraps Run
 * so that any uncaught exception becomes exit code 255. Run resolves the folders, stores them in
 * static properties and then calls DoStatistics, which hands each file name to ComputeStats.
 * ComputeStats reads both folders from those properties, so they must be set before DoStatistics
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic.FileIO;
using log4net;
using log4net.Config;

namespace Shift.StatisticsModule
{
	public static class Program
	{
		/// <summary>
		/// The logger is named after the assembly rather than the class.
		/// </summary>
		private static readonly ILog Logger = LogManager.GetLogger( typeof( Program ).Assembly.GetName( false ).Name );
		private static string InputFolder { get; set; }
		private static string OutputFolder { get; set; }

		/// <summary>
		/// A header matches only if its trimmed text equals an entry here exactly, case included.
		/// </summary>
		private static readonly HashSet<string> FieldsToCount = new HashSet<string> { "Header1" };
		private static string Delimiter { get { return "|"; } }

		/// <summary>
		/// Defines the file format to be used
		/// </summary>
		private const string Extension = ".txt";		
		
		/// <summary>
		/// Main module.
		/// </summary>
		/// <returns>0 Sucess</returns>
		public static int Main( string[] args )
		{
			try
			{
				return Run( args );
			}
			catch ( Exception e )
			{
				Logger.Fatal( "Unhandled exception in Statistics module.", e );
				return 255; // Abnormal termination
			}
		}

		private static int Run( string[] args )
		{
			XmlConfigurator.Configure();
			Logger.Info( "=== Northwind Labs Statistics Module starting ===" );
			
			string inputFolder;
			string outputFolder;
			// No arguments uses the default relative folders, one argument reads and writes in the
			// same folder, and three or more arguments exit with code 1.
			switch ( args.Length )
			{
				case 0: // default arguments values
					inputFolder = "./OriginalData";
					outputFolder = "./Stats";
					break;
				case 1: // one arguement: the same point for input and output files
					inputFolder = outputFolder = args[0];
					break;
				case 2: // nominal case
					inputFolder = args[ 0 ];
					outputFolder = args[ 1 ];
					break;
				default:
					Logger.Fatal("Wrong syntax, syntaxshould be StatisticsModule.exe input_folder [output_folder] " );
					return 1; // Command line failure
			}

			// Updating global variables for files paths
			InputFolder = inputFolder;
			// ComputeStats reads these properties, not the local variables.
			OutputFolder = outputFolder;

			Logger.InfoFormat( "Input folder: {0}", inputFolder );
			Logger.InfoFormat( "Stats folder: {0}", outputFolder );

			// Only the output folder is created. A missing input folder makes Directory.GetFiles
			// throw, and Main turns that into exit code 255.
			if ( !Directory.Exists( outputFolder ) )
			{
				try
				{
					Directory.CreateDirectory( outputFolder );
				}
				catch ( Exception e )
				{
					Logger.Error( "Failed to create output folder.", e );
					return 2; // Command folder failure
				}
				Logger.InfoFormat( "Created output folder.");
			}
			
			// Starting the statistics algorithm
			Logger.Info( "Generating statistics" );
			DoStatistics(inputFolder);
			Logger.Info( "Statistics generated" );

			Logger.Info( "=== Northwind Labs Statistics Module finished ===" );
			// This returns 0 even when some files failed, because ComputeStats logs its own errors
			// and does not rethrow.
			return 0;
		}

		private static void DoStatistics(string inputFolder)
		{
			// retrieving all original files to agregate in the <inputFolder> folder
			var files = Directory.GetFiles( inputFolder, "*.txt", System.IO.SearchOption.TopDirectoryOnly ).Select( Path.GetFileNameWithoutExtension );

			// Each name has lost its extension, so Extension is appended again and ComputeStats
			// combines the result with InputFolder.
			foreach (var file in files)
			{
				// computing statistics for each file
				ComputeStats(file + Extension);
			}
		}

		/// <summary>
		/// Computes statistics on accumulated entities files
		/// </summary>
		/// <param name="file">Name of the file in the input folder</param>
		private static void ComputeStats(string file)
		{
			// we retrieve the path to the current file in the input directory
			var filePath = Path.Combine( InputFolder, file );

			// Using Microsoft.VisualBasic.FileIO.TextFieldParser for parsing of the csv - on large files is very fast
			// Source : http://www.timestored.com/data/fast-x10-alternative-to-pythons-read-csv-for-data-science
			try
			{
                using ( TextFieldParser parser = new TextFieldParser( filePath, Encoding.UTF8 ) )
				{
					Logger.Info( "Reading file " + file );
					// setting delmiters to "|"
					parser.SetDelimiters( new string[] { Delimiter } );

					// reading the header line
					var fields = parser.ReadFields();
					// ReadFields returns null when nothing is left to read, so a null header means
					// the file holds no data.
					if ( fields == null )
					{
						Logger.Warn( "The file " + file + " is empty." );
						return;
					}

					// List of Tuple(index of the word to count in the line field list, name of the field)
					var wordFieldsIndexNames = new List<Tuple<int, string>>();

					// List of Dictionnary to store occurences for each word, field pair
					var occurencesDictionaries = new List<Dictionary<string, int>>();

					// check fields to count
					foreach ( var field in fields )
					{
						// Each match adds a tuple at the same position as its counting dictionary,
						// so the two lists stay parallel. The stored name keeps its untrimmed
						// header text.
						if ( FieldsToCount.Contains( field.Trim() ) )
						{
							// retrieving field index
							wordFieldsIndexNames.Add( new Tuple<int, string>( Array.IndexOf( fields, field ), field ) );
							occurencesDictionaries.Add( new Dictionary<string, int> { } );
						}
					}

					// handling case where the file does not containsfields to count
					// in that case we stop here
					if ( wordFieldsIndexNames.Count == 0 )
					{
						Logger.Info( file + " does not contain fields to count" );
						return;
					}

					// reading all file line by line
					while ( !parser.EndOfData )
					{
						// splitting it in fields to count
						fields = parser.ReadFields();
						
						// handling case where the current line is empty
						if ( fields == null )
						{
							continue;
						}

						// iterating through all fields to count with incrementing the corresponding dictionnary
						for ( var position = 0; position < wordFieldsIndexNames.Count; position++ )
						{
							// For example, with the header "Id|Header1|Name" the index is 1. The
							// line "7|A" counts "A", and the line "8" is skipped because it has
							// only one field.
							var fieldIndexName = wordFieldsIndexNames[ position ];
							var index = fieldIndexName.Item1;
							// a short line has no value for this field
							if ( index >= fields.Length )
								continue;
							var word = fields[ index ];
							// Values are counted exactly as returned by the parser, so "A" and "a"
							// are separate keys.
							if ( occurencesDictionaries[ position ].ContainsKey( word ) )
								occurencesDictionaries[ position ][ word ]++;
							else
								occurencesDictionaries[ position ].Add( word, 1 );
						}
					}

					// Siorting the occurences dictionnaries and writing results on CSV files
					for ( var position = 0; position < wordFieldsIndexNames.Count; position++ )
					{
						// For example, input "orders.txt" and header " Header1 " give
						// "orders_Header1.csv" in OutputFolder.
						var fieldIndexName = wordFieldsIndexNames[ position ];

						// Sorting the dictionnary and transforming it to a list
						var sortedDictionnaryList = occurencesDictionaries[ position ].OrderByDescending( entry => entry.Value );

						// placing the final CSV file in OutputFolder and naming the file with its name and the field's name
						var outputCsvPath = Path.Combine( OutputFolder, Path.GetFileNameWithoutExtension( file ) + "_" + fieldIndexName.Item2.Trim() + ".csv" );
						
						// writting each word,coutn line in the csv file
						using ( StreamWriter outputStreamWriter = new StreamWriter( outputCsvPath ) )
						{
							// Entries with equal counts are not ordered by value. No header row is
							// written, and an existing file of the same name is overwritten.
							foreach ( var entry in sortedDictionnaryList )
							{
								// a value holding a comma, a quote or a line break is quoted, as CSV requires
								var value = entry.Key.IndexOfAny( new[] { ',', '"', '\r', '\n' } ) < 0 ? entry.Key : "\"" + entry.Key.Replace( "\"", "\"\"" ) + "\"";
								// For example, the key a"b with count 3 is written as "a""b",3.
								outputStreamWriter.WriteLine( value + "," + entry.Value );
							}
						}
						Logger.Info( "Finished writing file " + outputCsvPath );
					}
				}
			}
			catch ( UnauthorizedAccessException e )
			{
				// An error ends work on this file only. DoStatistics still goes on to the next
				// file.
				Logger.Error( "Permissions error in reading input file or writing to output directory.", e );
			}
			catch ( Exception e )
			{
				Logger.Error( "Error in occurences generation " + filePath, e );
			}
			// This runs after a full pass or a caught exception. The early returns for an empty
			// file or one without matching fields skip it.
			Logger.InfoFormat( "Finished occurences generation \"{0}\"", filePath );
		}

	}
}
