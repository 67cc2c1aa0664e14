/*
 * Lists validation results: Ok, then one member for each specific failed check.
 */
namespace Integration.BpmCrm
{
    public enum ValidationCheck
    {
        /// <summary>
        /// As the first member, Ok is zero and the default value.
        /// </summary>
        Ok,
        ListOfObjectsIsEmpty,
        SettingIsNull,
        OneCConnectionIsNull,
        MappingIsEmpty,
        ColumnInMappingIsEmpty,
        ValueInMappingIsEmpty,
        IdentityColumnsInTablePartIsEmpty,
        ZeroActivatedObjects,
        TooManyMappings,
        IdentityColumnsInRegisterIsEmpty
    }
}
