// The part of an Exchange Web Services client that the legacy (user and password) path calls:
// FindItem over SOAP 1.1, in EWS's own element names and namespaces.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS;

/// <summary>
/// The two XML namespaces of EWS. Every XmlType, header and body member below picks one of them,
/// and an element in the wrong namespace is not matched when a message is written or read.
/// </summary>
internal static class Ews
{
    public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
}

/// <summary>
/// XmlSerializerFormat makes WCF serialize with XmlSerializer, so the Xml* attributes on the types
/// below decide the element names. SupportFaults lets SOAP faults be read with XmlSerializer too.
/// </summary>
[ServiceContract(Namespace = Ews.Messages)]
[XmlSerializerFormat(SupportFaults = true)]
public interface ExchangeServicePortType
{
    /// <summary>
    /// Action is the SOAPAction that the call is sent with. ReplyAction "*" accepts a reply
    /// carrying any action.
    /// </summary>
    [OperationContract(Action = Ews.Messages + "/FindItem", ReplyAction = "*")]
    FindItemResponse FindItem(FindItemRequest request);
}

/// <summary>
/// Each call goes through ClientBase's Channel, which is built from the binding and endpoint
/// address given to the constructor.
/// </summary>
public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
{
    public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
    {
    }

    public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
}

/// <summary>
/// Because the contract is unwrapped, the FindItem element is the direct child of the SOAP Body,
/// with no wrapper element around it, while DateTimePrecision goes into the SOAP Header.
/// </summary>
[MessageContract(IsWrapped = false)]
public class FindItemRequest
{
    [MessageHeader(Namespace = Ews.Types)]
    public DateTimePrecisionType DateTimePrecision;

    [MessageBodyMember(Namespace = Ews.Messages, Order = 0)]
    public FindItemType FindItem;

    /// <summary>
    /// The parameterless constructor leaves both members null or default.
    /// </summary>
    public FindItemRequest()
    {
    }

    /// <summary>The headers exchangeImpersonation, mailboxCulture, requestVersion, timeZoneContext and managementRole
    /// are the ones this client does not send: they are taken as null and left out.</summary>
    public FindItemRequest(object exchangeImpersonation, object mailboxCulture, object requestVersion, object timeZoneContext,
        DateTimePrecisionType dateTimePrecision, object managementRole, FindItemType findItem)
    {
        DateTimePrecision = dateTimePrecision;
        FindItem = findItem;
    }
}

[MessageContract(IsWrapped = false)]
public class FindItemResponse
{
    /// <summary>
    /// Name maps the body element FindItemResponse onto this field. C# forbids a member that has
    /// the same name as its enclosing class, so the field itself cannot be called FindItemResponse.
    /// </summary>
    [MessageBodyMember(Name = "FindItemResponse", Namespace = Ews.Messages, Order = 0)]
    public FindItemResponseType FindItemResponse1;
}

/// <summary>
/// XmlSerializer writes an enum by its member name, so the header carries the text Seconds.
/// </summary>
[XmlType(Namespace = Ews.Types)]
public enum DateTimePrecisionType
{
    Seconds,
}

/// <summary>
/// XmlSerializer writes the child elements in Order order: ItemShape, then CalendarView, then
/// ParentFolderIds. Once one member uses Order, every element member must have it. Traversal is an
/// attribute and stands outside that sequence.
/// </summary>
[XmlType(Namespace = Ews.Messages)]
public class FindItemType
{
    [XmlElement(Order = 0)]
    public ItemResponseShapeType ItemShape;

    /// <summary>
    /// The field named Item is written as a CalendarView element, and a null value leaves the
    /// element out.
    /// </summary>
    [XmlElement("CalendarView", Order = 1)]
    public CalendarViewType Item;

    /// <summary>
    /// This is written as a ParentFolderIds element that wraps one DistinguishedFolderId child per
    /// array entry.
    /// </summary>
    [XmlArray(Order = 2)]
    [XmlArrayItem("DistinguishedFolderId", Namespace = Ews.Types)]
    public DistinguishedFolderIdType[] ParentFolderIds;

    /// <summary>
    /// As a non-nullable enum with the single value Shallow, Traversal is written on every request.
    /// </summary>
    [XmlAttribute]
    public ItemQueryTraversalType Traversal;
}

[XmlType(Namespace = Ews.Types)]
public class ItemResponseShapeType
{
    public DefaultShapeNamesType BaseShape;
}

[XmlType(Namespace = Ews.Types)]
public enum DefaultShapeNamesType
{
    Default,
}

[XmlType(Namespace = Ews.Types)]
public enum ItemQueryTraversalType
{
    Shallow,
}

[XmlType(Namespace = Ews.Types)]
public class CalendarViewType
{
    [XmlAttribute]
    public int MaxEntriesReturned;

    /// <summary>
    /// This follows XmlSerializer's Specified pattern: MaxEntriesReturned is written only when this
    /// flag is true. The flag defaults to false, so by default the limit is left out.
    /// </summary>
    [XmlIgnore]
    public bool MaxEntriesReturnedSpecified;

    /// <summary>
    /// XmlSerializer writes a DateTime according to its Kind: Utc ends in Z, Local carries the
    /// local offset, and Unspecified carries no zone.
    /// </summary>
    [XmlAttribute]
    public DateTime StartDate;

    [XmlAttribute]
    public DateTime EndDate;
}

[XmlType(Namespace = Ews.Types)]
public class DistinguishedFolderIdType
{
    [XmlAttribute]
    public DistinguishedFolderIdNameType Id;
}

[XmlType(Namespace = Ews.Types)]
public enum DistinguishedFolderIdNameType
{
    /// <summary>
    /// The member is lower case so that it serializes as the text calendar.
    /// </summary>
    calendar,
}

[XmlType(Namespace = Ews.Messages)]
public class FindItemResponseType
{
    public ArrayOfResponseMessagesType ResponseMessages;
}

[XmlType(Namespace = Ews.Messages)]
public class ArrayOfResponseMessagesType
{
    /// <summary>
    /// Only FindItemResponseMessage elements fill Items, and each one is read as a
    /// FindItemResponseMessageType into this base-typed array.
    /// </summary>
    [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
    public ResponseMessageType[] Items;
}

[XmlType(Namespace = Ews.Messages)]
public class ResponseMessageType
{
    public string MessageText;

    /// <summary>EWS's ResponseCodeType, as the server names it (NoError, ErrorAccessDenied, ...).</summary>
    public string ResponseCode;

    /// <summary>
    /// ResponseClass is read from an attribute. A value outside Success, Warning and Error makes
    /// deserialization fail.
    /// </summary>
    [XmlAttribute]
    public ResponseClassType ResponseClass;
}

[XmlType(Namespace = Ews.Types)]
public enum ResponseClassType
{
    Success,
    Warning,
    Error,
}

[XmlType(Namespace = Ews.Messages)]
public class FindItemResponseMessageType : ResponseMessageType
{
    public FindItemParentType RootFolder;
}

[XmlType(Namespace = Ews.Types)]
public class FindItemParentType
{
    /// <summary>
    /// The field named Item is read from the Items element.
    /// </summary>
    [XmlElement("Items")]
    public ArrayOfRealItemsType Item;
}

[XmlType(Namespace = Ews.Types)]
public class ArrayOfRealItemsType
{
    [XmlElement("CalendarItem")]
    public CalendarItemType[] Items;
}

[XmlType(Namespace = Ews.Types)]
public class CalendarItemType
{
    public ItemIdType ItemId;

    public string Subject;

    /// <summary>
    /// Categories is read from a Categories element that wraps one String child per category.
    /// </summary>
    [XmlArrayItem("String")]
    public string[] Categories;

    public DateTime Start;

    public DateTime End;

    public bool IsAllDayEvent;

    public string Location;
}

[XmlType(Namespace = Ews.Types)]
public class ItemIdType
{
    /// <summary>
    /// Id is read from the ItemId element's Id attribute.
    /// </summary>
    [XmlAttribute]
    public string Id;
}
