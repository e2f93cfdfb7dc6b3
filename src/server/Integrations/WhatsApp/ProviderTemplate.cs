namespace CloudServer.Integrations.WhatsApp;

/// <summary>A provider message template.</summary>
public sealed record ProviderTemplate(string ProviderId, string Name, string Language, string Body,
                                      int ParameterCount);
