/*
 * Signals a failed settings validation, identified by a ValidationCheck value and optionally by
 * the sync object involved. Message looks the check up in a fixed table of user-facing texts and
 * builds the result from a fixed prefix, the description and the object's name.
 */
using System;
using System.Collections.Generic;
using Integration.BpmCrm.Settings;

namespace Integration.BpmCrm
{
    [Serializable]
    public class ValidationException: Exception
    {
        public ValidationCheck Check { get; }
        public SyncObject SyncObject { get; }

        /// <summary>
        /// The table is built for each instance. A check missing from it makes Message throw
        /// KeyNotFoundException.
        /// </summary>
        private readonly IDictionary<ValidationCheck, string> _validationMessages = new Dictionary<ValidationCheck, string> {
            {ValidationCheck.Ok, "Ok"},
            {ValidationCheck.SettingIsNull, "Настройки не заполнены"},
            {ValidationCheck.ListOfObjectsIsEmpty, "Список объектов интеграции пуст"},
            {ValidationCheck.OneCConnectionIsNull, "Поле [Подключение к 1С] не заполнено"},
            {ValidationCheck.MappingIsEmpty, "Не добавлены настройки соответствия полей"},
            {ValidationCheck.ColumnInMappingIsEmpty, "Значение колонки в соответствии полей не заполнено"},
            {ValidationCheck.ValueInMappingIsEmpty, "Значение константы в соответствии полей не заполнено"},
            {ValidationCheck.IdentityColumnsInTablePartIsEmpty, "Не добавлены колонки идентификации в настройке табличных частей"},
            {ValidationCheck.ZeroActivatedObjects, "Активируйте хотя бы один объект интеграции"},
            {ValidationCheck.TooManyMappings, "Превышено максимальное количество соответствий полей. Количество соответствий должно быть меньше 16"},
            {ValidationCheck.IdentityColumnsInRegisterIsEmpty, "Необходимо добавить минимум 2 колонки идентификации в настройке регистра"}
        };

        public ValidationException(ValidationCheck check, SyncObject syncObject = null)
        {
            Check = check;
            SyncObject = syncObject;
        }

        public override string Message {
            get {
                var message = _validationMessages[Check];
                // With no sync object the name is null and interpolates as an empty string.
                var objectName = SyncObject?.Name;
                return $"Ошибка настройки интеграции: {message} {objectName}";
            }
        }
    }
}
