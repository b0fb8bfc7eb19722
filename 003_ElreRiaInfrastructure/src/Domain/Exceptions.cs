namespace ElreRia.Domain;

/// <summary>A rule of the shop was broken; the message is shown to the user as is.</summary>
public class BusinessException(string message) : Exception(message);

public sealed class PermissionDeniedException(string message) : BusinessException(message);
