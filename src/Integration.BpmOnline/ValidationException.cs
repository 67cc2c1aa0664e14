/*
 * Defines the configuration checks a sync setting can fail, and an exception that carries the
 * failed check and, optionally, the sync object it concerns. The message is built on each read
 * from a fixed Russian text for the check, followed by the object's name when one is given.
 */
using Integration.BpmOnline.Settings;
using System;
using System.Collections.Generic;

namespace Integration.BpmOnline
{
	public enum ValidationCheck
	{
		Ok, 
		SettingIsNull,
		ListOfObjectsIsEmpty,
		OneCConnectionIsNull,
		MappingIsEmpty,
		ColumnInMappingIsEmpty,
		ValueInMappingIsEmpty,
		IdentityColumnsInTablePartIsEmpty,
		ZeroActivatedObjects,
		TooManyMappings,
		IdentityColumnsInRegisterIsEmpty
	}

	[Serializable]
	public class ValidationException : Exception
	{
		/// <summary>
		/// The override ignores any base message. With no sync object, the text ends in a trailing
		/// space.
		/// </summary>
		public override string Message
		{
			get
			{
				return "Ошибка настройки интеграции: " + _validationMessages[Check] + " " + SyncObject?.Name;
			}
		}
		/// <summary>
		/// Every enum value has an entry here. Adding a value without a text makes Message throw
		/// KeyNotFoundException.
		/// </summary>
		readonly IDictionary<ValidationCheck, string> _validationMessages = new Dictionary<ValidationCheck, string>()
		{
			{ ValidationCheck.Ok, "Ok" },
			{ ValidationCheck.SettingIsNull, "Настройки не заполнены"},
			{ ValidationCheck.ListOfObjectsIsEmpty, "Список объектов интеграции пуст"},
			{ ValidationCheck.OneCConnectionIsNull, "Поле [Подключение к 1С] не заполнено"},
			{ ValidationCheck.MappingIsEmpty, "Не добавлены настройки соответствия полей"},
			{ ValidationCheck.ColumnInMappingIsEmpty, "Значение колонки в соответствии полей не заполнено" },
			{ ValidationCheck.ValueInMappingIsEmpty, "Значение константы в соответствии полей не заполнено" },
			{ ValidationCheck.IdentityColumnsInTablePartIsEmpty, "Не добавлены колонки идентификации в настройке табличных частей"},
			{ ValidationCheck.ZeroActivatedObjects, "Активируйте хотя бы один объект интеграции" },
			{ ValidationCheck.TooManyMappings, "Превышено максимальное количество соответствий полей. Количество соответствий должно быть меньше 16" },
			{ ValidationCheck.IdentityColumnsInRegisterIsEmpty, "Необходимо добавить минимум 2 колонки идентификации в настройке регистра" }
		};

		public ValidationCheck Check { get; }

		public SyncObject SyncObject { get; }

		/// <summary>
		/// Nothing is passed to the base constructor; the message is rendered only from Check and
		/// SyncObject.
		/// </summary>
		public ValidationException(ValidationCheck check, SyncObject syncObject = null)
		{
			Check = check;
			SyncObject = syncObject; 
		}
	}
}
