/*
 * Covers PrilatixRepository over its local database file. The file path is built from the server
 * and the user, and every table is expected to exist after a start. The tests also cover saving
 * that replaces rows by id and lookups that find nothing. Further cases are the custom property
 * rows written with a company, cleanup that spares unsent records, and which screen settings are
 * read from the configuration's copy.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prilatix;
using Xunit;

namespace RenlaVio.Tests
{
    /// <summary>PrilatixRepository over PrilatixDatabase: the file, the tables, the rules of saving.</summary>
    public class CacheTests
    {
        [Fact]
        public void EachServerAndUserHasItsOwnCacheFileWithEveryTable()
        {
            Env.Start();
            var folder = Path.Combine(PrilatixApp.AppDataPath, "PRILATIX Desktop client", "database");
            // The file name joins a prefix, the server host with colons turned into underscores,
            // and the user name. The next config shows that a slash in the server and a space in
            // the user name also become underscores. With Config set to null, only the temp name
            // is used.
            Assert.Equal(Path.Combine(folder, "v3_1_" + Env.Server.Host.Replace(":", "_") + "_tester.db3"), PrilatixRepository.DatabaseFilePath);
            PrilatixApp.Config = new DbConfig("desk.example/sub", "Tess Tester", "", null, "");
            Assert.Equal(Path.Combine(folder, "v3_1_desk.example_sub_Tess_Tester.db3"), PrilatixRepository.DatabaseFilePath);
            PrilatixApp.Config = null;
            Assert.Equal(Path.Combine(folder, "v3_1_temp.db3"), PrilatixRepository.DatabaseFilePath);

            // After a fresh start, the file is expected to exist, and a zero count or MaxId on
            // several entity types shows their tables are present.
            Env.Start();
            Assert.Equal(0, PrilatixRepository.Count<Request>());
            Assert.True(File.Exists(PrilatixRepository.DatabaseFilePath));
            Assert.Equal(0, PrilatixRepository.Count<PushNotification>());
            Assert.Equal(0, PrilatixRepository.Count<Locales>());
            Assert.Equal(0, PrilatixRepository.MaxId<Request>());
        }

        [Fact]
        public void SavingReplacesByIdAndMissingRowsGiveNull()
        {
            Env.Start();
            PrilatixRepository.SaveItems(new List<Request> { new Request { id = 5, NormalizedReqTitle = "one" }, new Request { id = 9 } });
            // Saving id 5 again replaces its row instead of adding one, so only ids 5 and 9
            // remain.
            PrilatixRepository.SaveItem(new Request { id = 5, NormalizedReqTitle = "two" });

            Assert.Equal(new[] { 5, 9 }, PrilatixRepository.GetRowIds<Request>().OrderBy(i => i));
            Assert.Equal("two", PrilatixRepository.GetItem<Request>(5).req_title);
            Assert.Equal(9, PrilatixRepository.MaxId<Request>());
            Assert.Null(PrilatixRepository.GetItem<Request>(6));
            // A column lookup that matches nothing gives null, an empty query gives an empty list,
            // and SQL on a table that does not exist throws.
            Assert.Null(PrilatixRepository.GetItem<Request>("req_title", "=", "three"));
            Assert.Empty(PrilatixRepository.Query<Request>(""));
            Assert.ThrowsAny<System.Exception>(() => PrilatixRepository.Query<Request>("SELECT * FROM NoSuchTable"));
        }

        [Fact]
        public void CustomValuesAreStoredWhenAnotherValueHasNoBaseProperties()
        {
            Env.Start();
            var company = new Company { id = 40 };
            // Property 1 has a value with no base properties, while property 2's value carries one
            // VARCHAR base property. That base property is expected as the only CompanyProperties
            // row.
            company.Properties = new List<CustomProperty>
            {
                new CustomProperty { id = 1, values = new List<CustomProperty.Value> { new CustomProperty.Value { id = 10 } } },
                new CustomProperty { id = 2, values = new List<CustomProperty.Value> { new CustomProperty.Value { id = 20,
                    baseproperties = new List<CustomProperty.BaseProperty> { new CustomProperty.BaseProperty { id = 5, type_id = CustomProperty.VARCHAR, value = "Brno" } } } } }
            };

            PrilatixRepository.SaveItem(company);

            Assert.Equal("Brno", Assert.Single(PrilatixRepository.Query<CompanyProperties>("SELECT * FROM CompanyProperties WHERE id = ?", 40)).value);
        }

        [Fact]
        public void CleanupByVisibleIdsKeepsUnsentNewRecords()
        {
            Env.Start();
            PrilatixRepository.SaveItem(new Request { id = 1 });
            PrilatixRepository.SaveItem(new Request { id = 2, mobile_sync = Enums.ObjectStatus.New });
            PrilatixRepository.SaveItem(new Request { id = 3 });
            PrilatixRepository.SaveItem(new SLAUses { id = 4 });

            // DeleteRestricted keeps the listed ids and removes the other rows, except those still
            // marked New. Request therefore keeps rows 2 and 3, while SLAUses has no row 3 and
            // ends up empty.
            PrilatixRepository.DeleteRestricted<Request>(new List<int> { 3 });
            PrilatixRepository.DeleteRestricted<SLAUses>(new List<int> { 3 });

            Assert.Equal(new[] { 2, 3 }, PrilatixRepository.GetRowIds<Request>().ToArray());
            Assert.Equal(0, PrilatixRepository.Count<SLAUses>());
        }

        [Fact]
        public void ScreenSettingsAreReadFromTheConfigurationsCopyExceptTheLocalOnes()
        {
            Env.Start();
            PrilatixRepository.SaveItem(new DbSetting { id = (int)DbSetting.Id.RequestSortBy, value = "a" });
            PrilatixRepository.SaveItem(new DbSetting { id = (int)DbSetting.Id.SettingsDefaultModule, value = "a" });

            // InsertOrReplace on DbStatic writes b for both settings. GetItem is expected to keep
            // reading RequestSortBy from the cache and SettingsDefaultModule from DbStatic.
            PrilatixRepository.DbStatic.InsertOrReplace(new DbSetting { id = (int)DbSetting.Id.RequestSortBy, value = "b" });
            PrilatixRepository.DbStatic.InsertOrReplace(new DbSetting { id = (int)DbSetting.Id.SettingsDefaultModule, value = "b" });

            Assert.Equal("a", PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.RequestSortBy).value);
            Assert.Equal("b", PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.SettingsDefaultModule).value);
        }
    }
}
