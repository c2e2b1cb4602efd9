// Stand-in for the back-office server: the views (data transfer objects) and enums that every service
// shares: base views, list items, validation results, attributes and attribute types.
using System;
using System.Drawing;

namespace Torvozo.Services
{
    public enum ImagePlacementEnum
    {
        None,
        Top,
        Left
    }

    /// <summary>Base of every view the server hands out: an id, a text and an optional image.</summary>
    [Serializable]
    public class BaseView
    {
        public BaseView()
        {
        }

        public BaseView(string id, string stringRepresentation)
        {
            Id = id;
            StringRepresentation = stringRepresentation;
        }

        public string Id { get; set; }
        public string StringRepresentation { get; set; }
        public Image Image { get; set; }
        public ImagePlacementEnum ImagePlacement { get; set; }

        public override string ToString()
        {
            return StringRepresentation ?? string.Empty;
        }
    }

    [Serializable]
    public class ShortView : BaseView
    {
        public ShortView()
        {
        }

        public ShortView(string id, string stringRepresentation, string shortName)
            : base(id, stringRepresentation)
        {
            ShortName = shortName;
        }

        public string ShortName { get; set; }
    }

    [Serializable]
    public class ListItemView : BaseView
    {
        public ListItemView()
        {
        }

        public ListItemView(string id, string stringRepresentation)
            : base(id, stringRepresentation)
        {
        }
    }

    /// <summary>Result of a check or of a job: Value true means done / allowed; Message says why not.</summary>
    [Serializable]
    public class ValidationView
    {
        public ValidationView()
        {
            Value = true;
        }

        public ValidationView(bool value)
        {
            Value = value;
        }

        public ValidationView(bool value, string message)
        {
            Value = value;
            Message = message;
        }

        public bool Value { get; set; }
        public string Message { get; set; }

        internal static ValidationView Ok()
        {
            return new ValidationView(true);
        }

        internal static ValidationView Fail(string message)
        {
            return new ValidationView(false, message);
        }
    }

    /// <summary>The services' own login: the same data as the cash desk's login.</summary>
    [Serializable]
    public class LoginView : BaseView
    {
        public LoginView()
        {
        }

        public string CompanyId { get; set; }
        public string CultureId { get; set; }
        public string SaleProfileId { get; set; }
        public string UserId { get; set; }
        public string Mode { get; set; }
    }

    public enum AttributeViewState
    {
        None,
        Modified,
        Deleted
    }

    [Serializable]
    public class AttributeView : BaseView
    {
        public AttributeView()
        {
        }

        public AttributeView(string id, string stringRepresentation, string attributeTypeId, object value, int index)
            : base(id, stringRepresentation)
        {
            AttributeTypeId = attributeTypeId;
            Value = value;
            Index = index;
        }

        public AttributeView(string id, string stringRepresentation, string attributeTypeId, object value, AttributeViewState state)
            : base(id, stringRepresentation)
        {
            AttributeTypeId = attributeTypeId;
            Value = value;
            State = state;
        }

        public string AttributeTypeId { get; set; }
        public object Value { get; set; }
        public int Index { get; set; }
        public AttributeViewState State { get; set; }
    }

    /// <summary>Restrictions on an attribute's value (flags). The other spellings used by callers are below.</summary>
    [Flags]
    public enum AttributeValueRestrictionsEnum
    {
        None = 0,
        ReadOnly = 1,
        Fixed = 2,
        Mandatory = 4,
        MandatoryForUpdate = 8,
        ListOnly = 16,
        ReadOnlyFromList = 32,
        Lock = 64,
        Raw = 128,
        ControlMustBeReadOnly = 256,
        OnlyToAskWhenOthersCancelled = 512,
        IllegalValue = 1024,
        ApplyToAll = 2048,
        Constant = 4096,
        ExcludeChangeValue = 8192,
        Recurring = 16384,
        NoDefaultValue = 32768
    }

    /// <summary>Other spelling of AttributeValueRestrictionsEnum's members.</summary>
    public static class AttributeValueRestriction
    {
        public const AttributeValueRestrictionsEnum CONSTANT = AttributeValueRestrictionsEnum.Constant;
        public const AttributeValueRestrictionsEnum EXCLUDE_CHANGE_VALUE = AttributeValueRestrictionsEnum.ExcludeChangeValue;
        public const AttributeValueRestrictionsEnum FIXED = AttributeValueRestrictionsEnum.Fixed;
        public const AttributeValueRestrictionsEnum READ_ONLY = AttributeValueRestrictionsEnum.ReadOnly;
    }

    /// <summary>Other spelling of AttributeValueRestrictionsEnum's members.</summary>
    public static class AttributeValueRestrictionEnum
    {
        public const AttributeValueRestrictionsEnum ReadOnly = AttributeValueRestrictionsEnum.ReadOnly;
        public const AttributeValueRestrictionsEnum RECURRING = AttributeValueRestrictionsEnum.Recurring;
    }

    /// <summary>Other spelling of AttributeValueRestrictionsEnum's members.</summary>
    public static class AttributeValueRestrictionsView
    {
        public const AttributeValueRestrictionsEnum MANDATORY = AttributeValueRestrictionsEnum.Mandatory;
        public const AttributeValueRestrictionsEnum NO_DEFAULT_VALUE = AttributeValueRestrictionsEnum.NoDefaultValue;
    }

    /// <summary>Other spelling of AttributeValueRestrictionsEnum's members.</summary>
    public static class ProductAttributeValueRestriction
    {
        public const AttributeValueRestrictionsEnum ApplyToAll = AttributeValueRestrictionsEnum.ApplyToAll;
    }

    public enum CharacterCasingEnum
    {
        Normal,
        ToUpper,
        ToLower
    }

    public enum NumericAttributeTypeEnum
    {
        Decimal,
        Integer,
        UnsignedInteger,
        Int = Integer
    }

    public enum DateAttributeTypeEnum
    {
        Date,
        Time,
        Absolute,
        Relative
    }

    public enum ObjectPadAttributeTypeEnum
    {
        None,
        B2CCustomerParent,
        B2CCustomerChildren
    }

    /// <summary>What a value of some kind may be: base of the typed attribute definitions.</summary>
    [Serializable]
    public class AttributeTypeView : BaseView
    {
        public AttributeTypeView()
        {
        }

        public AttributeTypeView(string id, string stringRepresentation, object defaultValue, AttributeValueRestrictionsEnum restrictions)
            : base(id, stringRepresentation)
        {
            DefaultValue = defaultValue;
            AttributeValueRestrictions = restrictions;
        }

        public object DefaultValue { get; set; }
        public AttributeValueRestrictionsEnum AttributeValueRestrictions { get; set; }
    }

    [Serializable]
    public class ListAttributeTypeView : AttributeTypeView
    {
        public ListAttributeTypeView()
        {
        }

        public ListAttributeTypeView(string id, string stringRepresentation, object defaultValue, AttributeValueRestrictionsEnum restrictions,
            ListItemView[] list, bool multiSelectionAuthorized, bool valueOutsideListAuthorized, StringAttributeTypeView valueOutsideList)
            : base(id, stringRepresentation, defaultValue, restrictions)
        {
            List = list;
            MultiSelectionAuthorized = multiSelectionAuthorized;
            ValueOutsideListAuthorized = valueOutsideListAuthorized;
            ValueOutsideList = valueOutsideList;
        }

        public ListItemView[] List { get; set; }
        public bool MultiSelectionAuthorized { get; set; }
        public bool ValueOutsideListAuthorized { get; set; }
        public StringAttributeTypeView ValueOutsideList { get; set; }
    }

    [Serializable]
    public class PerformanceAttributeTypeView : AttributeTypeView
    {
        public ListItemView[] List { get; set; }
    }

    [Serializable]
    public class StringAttributeTypeView : AttributeTypeView
    {
        public StringAttributeTypeView()
        {
            MaxLength = 255;
        }

        public StringAttributeTypeView(string id, string stringRepresentation, object defaultValue, AttributeValueRestrictionsEnum restrictions,
            int minLength, int maxLength, CharacterCasingEnum characterCasing)
            : base(id, stringRepresentation, defaultValue, restrictions)
        {
            MinLength = minLength;
            MaxLength = maxLength;
            CharacterCasing = characterCasing;
        }

        public int MinLength { get; set; }
        public int MaxLength { get; set; }
        public CharacterCasingEnum CharacterCasing { get; set; }
    }

    [Serializable]
    public class FormatedStringAttributeTypeView : StringAttributeTypeView
    {
        public string Format { get; set; }
    }

    [Serializable]
    public class RegularStringAttributeTypeView : StringAttributeTypeView
    {
        public string Expression { get; set; }
    }

    [Serializable]
    public class MultilineStringAttributeTypeView : StringAttributeTypeView
    {
    }

    [Serializable]
    public class PictureAttributeTypeView : AttributeTypeView
    {
        public string PicturePath { get; set; }
    }

    [Serializable]
    public class NumericAttributeTypeView : AttributeTypeView
    {
        public NumericAttributeTypeView()
        {
            MinValue = decimal.MinValue;
            MaxValue = decimal.MaxValue;
        }

        public NumericAttributeTypeEnum NumericType { get; set; }
        public decimal MinValue { get; set; }
        public decimal MaxValue { get; set; }
    }

    [Serializable]
    public class BooleanAttributeTypeView : AttributeTypeView
    {
    }

    [Serializable]
    public class DateAttributeTypeView : AttributeTypeView
    {
        public DateAttributeTypeView()
        {
            MinValue = DateTime.MinValue;
            MaxValue = DateTime.MaxValue;
        }

        public DateAttributeTypeEnum DateType { get; set; }
        public DateTime MinValue { get; set; }
        public DateTime MaxValue { get; set; }
    }

    [Serializable]
    public class ObjectPadAttributeTypeView : AttributeTypeView
    {
        public ObjectPadAttributeTypeEnum ObjectPadType { get; set; }
    }

    /// <summary>A period from StartDate to EndDate.</summary>
    [Serializable]
    public class TimePeriodView
    {
        public TimePeriodView()
        {
        }

        public TimePeriodView(DateTime startDate, DateTime endDate)
        {
            StartDate = startDate;
            EndDate = endDate;
        }

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    /// <summary>A period of time to pick: its start lies within LowerBound, its end within GreaterBound.</summary>
    [Serializable]
    public class TimePeriodAttributeTypeView : AttributeTypeView
    {
        public TimePeriodView LowerBound { get; set; }
        public TimePeriodView GreaterBound { get; set; }
    }
}
