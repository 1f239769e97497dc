/*
 * Saves a race's resumable state (the RaceData in data_) as JSON and rebuilds a Race from such a
 * file. Save serializes through SaveSettings, whose SaveResolver writes the fields of the
 * program's own types and leaves out service fields. Load reads the file back with the same
 * settings. The private constructor then reconnects the loaded data to the database, start folder
 * and protocols through the PostLoad calls and Init. AutoSave writes to a per-event or per-race
 * folder under the data folder, and StartLoad is the entry point that also attaches the loaded
 * race to a window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace RaceCoordinator
{
    // Saving and loading a race (json): the autosave a race resumes from and the stat files
    public partial class Race
    {
        // Writes the fields of the program's own classes, as the [Serializable] classes lay them out; fields
        // holding services (database, logger, sounds, windows, protocols, events) are left out and set again on load
        private class SaveResolver : DefaultContractResolver
        {
            /// <summary>
            /// Decides whether a field's type is written. Arrays and generic types are judged by
            /// their element and argument types, so a List&lt;Logger&gt; is left out while a
            /// List&lt;int&gt; is kept. Other types are left out when they are delegates, the
            /// Logger or Database, abstract non-sealed classes, the program's own interfaces, or
            /// types from the WPF, data or threading namespaces.
            /// </summary>
            private static bool IsSaved(Type type)
            {
                if (type.IsArray)
                {
                    return IsSaved(type.GetElementType());
                }
                if (type.IsGenericType)
                {
                    foreach (Type arg in type.GetGenericArguments())
                    {
                        if (!IsSaved(arg))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                string ns = type.Namespace != null ? type.Namespace : "";
                return !(typeof(Delegate).IsAssignableFrom(type) || type == typeof(Logger) || type == typeof(Database) ||
                         (type.IsAbstract && !type.IsSealed) || type.IsInterface && ns.StartsWith("RaceCoordinator") ||
                         ns.StartsWith("System.Windows") || ns.StartsWith("System.Data") || ns.StartsWith("System.Threading"));
            }

            /// <summary>
            /// Types from other assemblies keep Json.NET's default members. For the program's own
            /// types it walks from the type up through each base class, taking every instance
            /// field, private ones included, and no properties. Fields marked [NonSerialized] and
            /// fields of unsaved types are dropped. Because the derived class is read first, a base
            /// field with the same name as one already taken is skipped.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                if (objectType.Assembly != typeof(Race).Assembly)
                {
                    return base.GetSerializableMembers(objectType);
                }
                List<MemberInfo> members = new List<MemberInfo>();
                HashSet<string> names = new HashSet<string>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!f.IsNotSerialized && IsSaved(f.FieldType) && names.Add(f.Name))
                        {
                            members.Add(f);
                        }
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                // Readable and Writable are forced on so that private and readonly fields are
                // still written and set again on load.
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                return property;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                // For the program's own types, an object is created without running any
                // constructor or field initializer. A field missing from the file therefore stays
                // at its default (null for references), which is why the constructor below fills
                // in deferred_ when it is null.
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (objectType.Assembly == typeof(Race).Assembly)
                {
                    contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                    contract.DefaultCreatorNonPublic = false;
                }
                return contract;
            }
        }

        /// <summary>
        /// Save and Load must use the same settings to round-trip. Objects.References writes
        /// $id/$ref pairs, so an object reached from several places (a participant in the config
        /// and in heats) comes back as one instance. With that, reference loops are written as
        /// references. TypeNameHandling.Auto adds $type wherever the runtime type differs from the
        /// declared one, so subclasses are restored as themselves.
        /// </summary>
        private static JsonSerializerSettings SaveSettings()
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.ContractResolver = new SaveResolver();
            settings.PreserveReferencesHandling = PreserveReferencesHandling.Objects;
            settings.TypeNameHandling = TypeNameHandling.Auto;
            settings.ReferenceLoopHandling = ReferenceLoopHandling.Serialize;
            return settings;
        }

        public static string GetAutoSaveDirectory(RaceEventModel model)
        {
            // Examples: no model gives "race"; an event with Id 7 gives "event7"; a model with Id
            // 0 and IDs[0] = 12 gives "race12".
            string name = (model == null) ? "race" : (model.Id != 0 ? "event" + model.Id : "race" + model.IDs[0]);
            return App.GetDataFolder() + "/autosave/" + name;
        }

        public static string GetAutoSavePath(RaceEventModel model)
        {
            return GetAutoSaveDirectory(model) + "/autosave.json";
        }

        private void AutoSave()
        {
            // A failed autosave is only logged at level 1, so a disk or serialization error never
            // interrupts the race.
            try
            {
                string path = GetAutoSavePath(EventModel);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Save(path, true);
            }
            catch (Exception e)
            {
                LogMsg(1, "Auto save failed: " + e.Message);
            }
        }

        public void Save(string file, bool autoSave)
        {
            // PreSave runs before serializing, and PostSave runs in finally so the standings are
            // restored even when the write throws. The log line is written only after a successful
            // write.
            Standings.PreSave();
            try
            {
                File.WriteAllText(file, JsonConvert.SerializeObject(data_, SaveSettings()));
            }
            finally
            {
                Standings.PostSave();
            }
            LogMsg(5, (autoSave ? "Auto saved " : "Saved ") + file);
        }

        /// <summary>
        /// Rebuilds a race from loaded data. The config and each participant get their database
        /// links back only when a database is given. Init reads Config (lanes, Crash &amp; Learn,
        /// tire wear), so the config is restored before it runs.
        /// </summary>
        private Race(RaceData data, Database db, string startDir, List<ICommunicationProtocol> protocols)
        {
            data_ = data;
            if (db != null)
            {
                data_.config_.PostLoad(db, protocols != null);
                foreach (RaceParticpant p in data_.config_.Drivers)
                {
                    p.PostLoad(db, startDir);
                }
            }
            data_.standings_.PostLoad();
            // A file without deferred heats leaves the list null, and DeferHeat and
            // ApplyDeferredHeats both use it.
            if (data_.deferred_ == null)
            {
                data_.deferred_ = new List<int>();
            }
            Init(db, startDir, protocols);
            // A race saved while running resumes paused
            if (IsRacing || data_.state_ == RaceState.Starting || data_.state_ == RaceState.Restarting || data_.state_ == RaceState.Closing)
            {
                data_.state_ = RaceState.Paused;
            }
        }

        // Reads a saved race; null when the file is missing or isn't a race
        public static Race StartLoad(string file, Database db, string startDir, List<ICommunicationProtocol> protocols, Window window, WindowPlacementManager placementManager)
        {
            Race race = Load(file, db, startDir, protocols);
            if (race != null)
            {
                // The TCP server is attached only when there is a window to attach to.
                race.Attach(window, placementManager, window != null ? TCPServer.INSTANCE : null);
            }
            return race;
        }

        private static Race Load(string file, Database db, string startDir, List<ICommunicationProtocol> protocols)
        {
            // Returns null, rather than throwing, for a null path, a missing file, unreadable
            // JSON, or a race without config or standings; any exception is logged at level 1.
            if (file == null || !File.Exists(file))
            {
                return null;
            }
            try
            {
                RaceData data = JsonConvert.DeserializeObject<RaceData>(File.ReadAllText(file), SaveSettings());
                if (data == null || data.config_ == null || data.standings_ == null)
                {
                    return null;
                }
                Race race = new Race(data, db, startDir, protocols);
                // A loaded race starts without a save name, even when it was saved under one.
                race.saveName_ = null;
                return race;
            }
            catch (Exception e)
            {
                Logger.GetInstance().LogMsg(1, "RACE", "Cannot load " + file + ": " + e.Message);
                return null;
            }
        }
    }
}
