namespace VirtualInfrastructure.Soap.Conversion
{
    /// <summary>
    /// Kinds of failure met while converting SOAP XML into objects.
    /// </summary>
    internal enum ConversionErrorType
    {
        /// <summary>
        /// Unknown field is encountered.
        /// </summary>
        UnknownField,

        /// <summary>
        /// Error assigning a value.
        /// </summary>
        Assignment,

        /// <summary>
        /// Unknown type encountered.
        /// </summary>
        UnknownType,

        /// <summary>
        /// Error assigning to a type.
        /// </summary>
        TypeAssignment,

        /// <summary>
        /// An error deserializing a pre-existing ManagedObjectReference.
        /// </summary>
        LinkableError,

        /// <summary>
        /// An unexpected error type.
        /// </summary>
        UnexpectedError
    };
}
