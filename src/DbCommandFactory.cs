/*
 * Maps a command group name and a database type to the object that supplies that group's commands.
 * The static constructor reads every XML file in the command map directory once into a shared
 * two-level table, from group name to database type to DbCommandProviderFactory. Each instance
 * then answers lookups for the one database type it was built with.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Xml.XPath;
using Sage.Configuration;
using Sage.Diagnostics;

namespace Sage.Data.AOF
{
	class DbCommandFactory : IDbCommandsFactory
	{
		/// <summary>
		/// Keys are CommandGroup Name attributes and values are Hashtables from DbType Name to
		/// DbCommandProviderFactory. All instances share it, and every access locks it.
		/// </summary>
		static readonly Hashtable _commandGroups;
		readonly string _dbType;
		/// <summary>
		/// This group needs no map entry: Contains reports it as present, and Commands answers it
		/// with a new RawCommandProvider on each call.
		/// </summary>
		public const string _rawcommandGroup = "RAW_DB_COMMANDS";

		static DbCommandFactory()
		{
			_commandGroups = new Hashtable();
			LoadDbCommandMap();
		}

		public DbCommandFactory(string dbType)
		{
			_dbType = dbType;
		}

		public bool Contains(string commandGroup)
		{
			bool result = false;
			if(commandGroup == _rawcommandGroup)
			{
				result = true;
			}
			else
			{
				lock(_commandGroups)
				{
					result = _commandGroups.Contains(commandGroup);
				}
			}

			return result;
		}

		public IDbCommands Commands(string commandGroup)
		{
			IDbCommands provider = null;
			if(commandGroup == _rawcommandGroup)
			{
				provider = new RawCommandProvider();
			}
			else
			{
				lock(_commandGroups)
				{
					// The result stays null when the group is unknown or has no entry for this
					// instance's database type.
					if(_commandGroups.Contains(commandGroup))
					{
						Hashtable dbTypeHashTable = (Hashtable)_commandGroups[commandGroup];
						if(dbTypeHashTable.Contains(_dbType))
						{
							provider = ((DbCommandProviderFactory)dbTypeHashTable[_dbType]).GetProvider;
						}
					}
				}
			}

			return provider;
		}

		static void LoadDbCommandMap()
		{
			lock(_commandGroups)
			{
				string[] XmlFiles = Directory.GetFiles(CommandMapDirectory, "*.xml");

				foreach(string XmlFile in XmlFiles)
				{
					XPathNavigator cmdNav = new XPathDocument(XmlFile).CreateNavigator();
					XPathNodeIterator commandGroupNodes = cmdNav.Select("//CommandGroup");

					while(commandGroupNodes.MoveNext())
					{
						string commandGroupId = commandGroupNodes.Current.GetAttribute("Name", String.Empty);

						XPathNodeIterator dbTypeNodes = commandGroupNodes.Current.SelectChildren(@"DbType", String.Empty);
						Hashtable dbTypeHashTable = new Hashtable(dbTypeNodes.Count);
						while(dbTypeNodes.MoveNext())
						{
							string dbType = dbTypeNodes.Current.GetAttribute("Name", String.Empty);

							XPathNodeIterator activationInfoNodes = dbTypeNodes.Current.SelectChildren(@"ActivationInfo", String.Empty);

							while(activationInfoNodes.MoveNext())
							{
								string asmName = activationInfoNodes.Current.GetAttribute("Assembly", String.Empty);
								string typeName = activationInfoNodes.Current.GetAttribute("Type", String.Empty);
								string codeBase = activationInfoNodes.Current.GetAttribute("Codebase", String.Empty);

								DbCommandProviderFactory factory = new DbCommandProviderFactory(asmName, typeName, codeBase);
								// Add throws if a DbType element holds more than one
								// ActivationInfo or two DbType elements share a name, and the
								// group Add below throws on a group name repeated in any file;
								// since this runs from the static constructor, such a throw fails
								// the type's initialization.
								dbTypeHashTable.Add(dbType, factory);
							}
						}
						_commandGroups.Add(commandGroupId, dbTypeHashTable);
					}
				}
			}
		}

		static string CommandMapDirectory
		{
			get
			{
				// Resolves to the Data\CommandMaps folder under the shared configuration location.
				return String.Format(Thread.CurrentThread.CurrentCulture,
					@"{0}\Data\CommandMaps", LibraryManager.SharedConfigLocation);
			}
		}
	}
}
