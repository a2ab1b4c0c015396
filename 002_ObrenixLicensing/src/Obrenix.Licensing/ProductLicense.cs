namespace Obrenix.Licensing;

/// <summary>Outcome of checking one product's license.</summary>
public enum ProductLicenseState
{
    Licensed,
    Trial,
    TrialEnded,
    CommercialRequired,
    Expired,
}
