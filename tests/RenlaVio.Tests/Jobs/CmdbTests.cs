/*
 * Covers the device catalogue flows: creating a device from a type through CmdbService and finding
 * it in the main list, filling stored property values into an edited device, hashing an uploaded
 * file property on save, and evaluating the show conditions of properties. Four of the six tests
 * call Env.Start and Env.SignIn and seed the local store through PrilatixRepository.SaveItem
 * before acting. The two condition tests call CustomProperty.CheckConditionGroup directly, with no
 * store, sign-in or server.
 */
using System.Collections.Generic;
using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class CmdbTests
    {
        [Fact]
        public async Task NewDeviceIsSavedThroughItsCategoryAndListedInItsMainGroup()
        {
            Env.Start();
            Env.SignIn();
            // Seeds the chain type 300 → main group 30 → category 3, linked by maingroup_id and
            // category_id, which the test name ties to saving the new device through its category.
            PrilatixRepository.SaveItem(new CmdbCategory { id = 3, code = "device", name = "Devices" });
            PrilatixRepository.SaveItem(new CmdbMaingroup { id = 30, category_id = 3 });
            PrilatixRepository.SaveItem(new CmdbType { id = 300, maingroup_id = 30 });
            // The list filter is set to main group 30, the group that type 300 belongs to, so the
            // saved device falls inside the filtered list.
            Env.Setting(DbSetting.Id.CmdbCiFilterMaingroup, "30");
            var service = new CmdbService();
            var ci = await service.Create(300);
            ci.name = "Router R-17";

            // Result.Message is handed to Assert.True so that a failed save reports its reason.
            var result = await service.Save(ci);

            Assert.True(result.Success, result.Message);
            var manager = new MainCmdbCiManager();
            // The search text is lower case while the name is "Router R-17", so the match is
            // expected to ignore case; SearchItems is read only after both PerformSearch and
            // SetSearchResult have run with the same text.
            manager.PerformSearch("r-17", 0);
            manager.SetSearchResult("r-17");
            var listed = Assert.Single(manager.SearchItems);
            // The test never sets this id on ci. Type_id 300 confirms that the listed record is
            // the device created from type 300.
            Assert.Equal(1101, listed.id);
            Assert.Equal(300, listed.type_id);
        }

        [Fact]
        public void EditedDeviceWithoutPropertiesGetsItsStoredValues()
        {
            Env.Start();
            Env.SignIn();
            // Property 50 is tied to type 300 and linked to base property 60. The stored value
            // "SN-1" belongs to device 9 through its ci-property row 500, and the assertion
            // reaches it by walking Properties → values → baseproperties.
            PrilatixRepository.SaveItem(new CmdbProperty { id = 50, name = "Identity" });
            PrilatixRepository.SaveItem(new CmdbBaseProperty { id = 60, name = "Serial", basetype_id = 8 });
            PrilatixRepository.SaveItem(new CmdbTypeProperties { id = 1, type_id = 300, property_id = 50 });
            PrilatixRepository.SaveItem(new CmdbPropertyRelation { id = 1, property_id = 50, baseproperty_id = 60 });
            PrilatixRepository.SaveItem(new CmdbCiProperty { id = 500, ci_id = 9, property_id = 50 });
            PrilatixRepository.SaveItem(new CmdbCiBaseProperty { id = 600, ci_property_id = 500, baseproperty_id = 60, type_of = "text", value_text = "SN-1" });
            // The device is built in memory with mobile_sync Edited and no Properties, so
            // LoadProperties must rebuild them from the stored rows for the assertion to find a
            // value.
            var ci = new CmdbCi { id = 9, type_id = 300, mobile_sync = Enums.ObjectStatus.Edited };

            CmdbCi.LoadProperties(ci);

            Assert.Equal("SN-1", ci.Properties[0].values[0].baseproperties[0].value);
        }

        [Fact]
        public void SavedDeviceCarriesTheHashOfItsUploadedPropertyFile()
        {
            Env.Start();
            Env.SignIn();
            // A real temporary file with content gives Save something to hash.
            var path = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(path, "manual");
            // The test keeps a reference to this base property and later reads filehash from the
            // same Attachment object, so Save is expected to set the hash in place.
            var file = new CustomProperty.BaseProperty { id = 60, type_id = CmdbCi.SUPPLIES, file_list = new List<Attachment> { new Attachment { filename = path } } };
            var ci = new CmdbCi { id = 9, type_id = 300, mobile_sync = Enums.ObjectStatus.Edited };
            ci.Properties = new List<CustomProperty> { new CustomProperty { id = 50, values = new List<CustomProperty.Value> { new CustomProperty.Value { id = 500, baseproperties = new List<CustomProperty.BaseProperty> { file } } } } };

            ci.Save();

            var hash = file.file_list[0].filehash;
            Assert.False(string.IsNullOrEmpty(hash));
            // The serialized properties string must carry the hash as the single element of the
            // value array, in the exact fragment "value":["<hash>"] with no spaces.
            Assert.Contains("\"value\":[\"" + hash + "\"]", ci.properties);
        }

        [Fact]
        public void PropertyIsShownByItsOrGroupAndByANotEqualOnEveryChosenValue()
        {
            // Column ids map to answers: column 1 holds a single value and column 2 a list of
            // chosen values.
            var values = new Dictionary<int, object> { { 1, 5 }, { 2, new List<object> { 3, 4 } } };
            // The group joins two conditions on column 1 (= 6 and = 7). With column 1 at 5 neither
            // holds and the group is false. At 7 only the second holds and the group is true, even
            // though the first member's o is "AND".
            var either = new CustomProperty.Query
            {
                group = true,
                o = "OR",
                query = new List<CustomProperty.Query>
                {
                    new CustomProperty.Query { o = "AND", c = "=", col = 1, q = 6 },
                    new CustomProperty.Query { o = "OR", c = "=", col = 1, q = 7 }
                }
            };
            Assert.False(CustomProperty.CheckConditionGroup(either, values));
            values[1] = 7;
            Assert.True(CustomProperty.CheckConditionGroup(either, values));

            // A "!=" against a list column holds only when no chosen value equals q. 9 is not in
            // {3, 4}, so the condition is true; 4 is in it, so it is false.
            var notChosen = new CustomProperty.Query { c = "!=", col = 2, q = 9 };
            Assert.True(CustomProperty.CheckConditionGroup(notChosen, values));
            notChosen.q = 4;
            Assert.False(CustomProperty.CheckConditionGroup(notChosen, values));
        }

        [Fact]
        public void PropertyWithABetweenConditionIsShownOnlyForAValueInsideTheRange()
        {
            // Built from JSON so that q arrives as the array [1, 10]. 5 inside the range passes
            // and 50 outside it fails; values at the bounds are not tested.
            var between = Newtonsoft.Json.JsonConvert.DeserializeObject<CustomProperty.Query>("{\"c\":\"BETWEEN\",\"col\":1,\"q\":[1,10]}");

            Assert.True(CustomProperty.CheckConditionGroup(between, new Dictionary<int, object> { { 1, 5 } }));
            Assert.False(CustomProperty.CheckConditionGroup(between, new Dictionary<int, object> { { 1, 50 } }));
        }

        [Fact]
        public void OptionsOfAServerOnlyPathAreFetchedWithTheParamsItsDescriptionGives()
        {
            // The fake server answers two requests. The first is the description of path 5, which
            // names path "customer" with params where_id=1. The second is the customer list,
            // returned only when its query carries where_id=1. Every other request gets null.
            Env.Start(r => r.Path == "api/mdevice/apipath/5" ? HttpResp.Data("{\"params\":{\"where_id\":\"1\"},\"path\":\"customer\",\"module_id\":2}")
                : r.Path == "api/customer" && r.Query.Contains("where_id=1") ? HttpResp.Data("[{\"id\":4,\"name\":\"Acme\"}]") : null);
            Env.SignIn();

            var options = CustomProperty.GetApiDataSet(5, "", null);

            // Two options come back: one with id 0 ahead of the fetched customer with id 4, whose
            // value is its name "Acme".
            Assert.Equal(new object[] { 0, 4 }, options.ConvertAll(o => o.id));
            Assert.Equal("Acme", options[1].value);
        }
    }
}
