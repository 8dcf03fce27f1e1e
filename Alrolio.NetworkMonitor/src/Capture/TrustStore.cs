using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Alrolio.NetworkMonitor.Capture {

/// <summary>
/// Per-device store for enrollment-issued material. With persistence, the SAME
/// device keeps the SAME intermediate across restarts (good for trust-anchor
/// pinning) until a refresh is due.
///
/// Storage layout:
///   My   \ intermediate (public only — the CNG private key is referenced
///                        separately and never re-loaded as a cert)
///   Root \ tenant root  (only when the caller opted in)
///
/// The FriendlyName "Alrolio Device Intermediate" is the lookup key used by
/// LoadPersisted to find the prior cert on supervisor restart.
///
/// LocalMachine store access requires elevation; if LocalMachine is unavailable
/// we fall back to CurrentUser so the agent still functions for the dev harness.
/// </summary>
[SupportedOSPlatform("windows")]
public static class TrustStore {

    /// <summary>FriendlyName on the device intermediate — our reusable lookup key.</summary>
    public const string AlrolioIntermediateFriendlyName = "Alrolio Device Intermediate";

    /// <summary>FriendlyName on the tenant root (when opt-in).</summary>
    public const string AlrolioRootFriendlyName = "Alrolio Tenant Root CA";

    /// <summary>
    /// Persist intermediate to *My and optionally root to *Root. Returns the
    /// X509Certificate2 instances from the stores. The intermediate is stored
    /// public-only (its key lives in CNG); the root stays public-only
    /// (signature verify suffices for trust).
    /// </summary>
    public static (X509Certificate2 intermediate, X509Certificate2 root) Persist(
        DeviceEnrollment.Enrolled enrolled, bool importRootToDevTrust, ILog log) {

        // Both the intermediate and the root go to the same location, chosen once here.
        var storeLocation = ChooseStoreLocation(log);

        using (var myStore = new X509Store(StoreName.My, storeLocation)) {
            myStore.Open(OpenFlags.ReadWrite);
            var existing = X509CertificateLoader.LoadCertificate(enrolled.Intermediate.RawData);
            // FriendlyName must be set before Add, since it is what LoadPersisted and
            // LoadAllIntermediates search for on restart.
            existing.FriendlyName = AlrolioIntermediateFriendlyName;

            // Matching by thumbprint rather than FriendlyName keeps a repeat Persist of the same
            // cert from adding a duplicate entry; a different cert with the same FriendlyName is
            // added alongside.
            var found = FindByThumbprint(myStore, existing.Thumbprint);
            X509Certificate2 resultIntermediate;
            // When the cert is already present, the store's instance is returned, not the freshly
            // loaded one, so callers see what the store holds.
            if (found != null) {
                log.Notice($"intermediate already in {storeLocation}\\My (thumbprint={existing.Thumbprint})");
                resultIntermediate = found;
            } else {
                myStore.Add(existing);
                resultIntermediate = existing;
                log.Notice($"installed intermediate to {storeLocation}\\My (thumbprint={existing.Thumbprint}, public-only — key in CNG)");
            }
            myStore.Close();

            // Root only via opt-in. When the caller opts in, the root
            // chains the downstream client to a Alrolio CA on this device —
            // a material step up in trust, hence opt-in only.
            var resultRoot = enrolled.Root;
            if (importRootToDevTrust) {
                using var rootStore = new X509Store(StoreName.Root, storeLocation);
                rootStore.Open(OpenFlags.ReadWrite);
                // Thumbprint lookup makes repeated opt-in runs idempotent: the root is added at
                // most once per store location.
                var foundRoot = FindByThumbprint(rootStore, enrolled.Root.Thumbprint);
                if (foundRoot == null) {
                    // Setting FriendlyName here changes the caller's Root instance as well as the
                    // stored copy.
                    enrolled.Root.FriendlyName = AlrolioRootFriendlyName;
                    rootStore.Add(enrolled.Root);
                    log.Notice($"installed tenant root to {storeLocation}\\Root (thumbprint={enrolled.Root.Thumbprint})");
                } else {
                    log.Notice($"tenant root already in {storeLocation}\\Root (thumbprint={enrolled.Root.Thumbprint})");
                    resultRoot = foundRoot;
                }
                rootStore.Close();
            }

            return (resultIntermediate, resultRoot);
        }
    }

    /// <summary>LocalMachine may not be writable in some scenarios.
    /// Try LocalMachine first; on failure fall back to CurrentUser.
    /// Logs the choice.</summary>
    private static StoreLocation ChooseStoreLocation(ILog log) {
        try {
            // Opening My for ReadWrite is the probe; any exception, not only access denial,
            // selects CurrentUser.
            using var probe = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            probe.Open(OpenFlags.ReadWrite);
            return StoreLocation.LocalMachine;
        } catch (Exception ex) {
            log.Notice($"LocalMachine store not writable ({ex.Message}) — using CurrentUser (dev harness)");
            return StoreLocation.CurrentUser;
        }
    }

    /// <summary>
    /// Load the newest persisted intermediate from *My by FriendlyName, plus the
    /// persisted root from *Root. Returns null if no persisted intermediate
    /// is found.
    ///
    /// <para>
    /// The root lookup is best-effort. If only the intermediate is found
    /// (root wasn't persisted, e.g. opt-in off), the caller still gets back
    /// the intermediate with a null root.
    /// </para>
    /// </summary>
    public static (X509Certificate2 intermediate, X509Certificate2 root)? LoadPersisted(ILog log) {
        X509Certificate2? intermediate = null;
        StoreLocation? location = null;
        // LocalMachine is tried first, so a match there hides any match in CurrentUser.
        foreach (var loc in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser }) {
            try {
                using var store = new X509Store(StoreName.My, loc);
                store.Open(OpenFlags.ReadOnly);
                var matches = store.Certificates
                    .Where(c => string.Equals(c.FriendlyName, AlrolioIntermediateFriendlyName, StringComparison.Ordinal))
                    .OrderByDescending(c => c.NotBefore)
                    .ToList();
                // Ordered by NotBefore descending, so index 0 is the most recently issued match.
                if (matches.Count > 0) { intermediate = matches[0]; location = loc; break; }
            } catch { /* store inaccessible — skip this location */ }
        }
        // Without an intermediate the root is not looked up at all.
        if (intermediate == null) return null;

        // Find the persisted root, accepting CurrentUser as a fallback.
        X509Certificate2? root = null;
        // The root search is independent of where the intermediate was found, so the two can come
        // from different locations.
        foreach (var loc in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser }) {
            try {
                using var store = new X509Store(StoreName.Root, loc);
                store.Open(OpenFlags.ReadOnly);
                var matches = store.Certificates
                    .Where(c => string.Equals(c.FriendlyName, AlrolioRootFriendlyName, StringComparison.Ordinal))
                    .OrderByDescending(c => c.NotBefore)
                    .ToList();
                if (matches.Count > 0) { root = matches[0]; break; }
            } catch { /* store inaccessible — try next location */ }
        }

        log.Notice($"loaded persisted intermediate from {location}\\My (thumbprint={intermediate.Thumbprint}); root={(root == null ? "absent" : root.Thumbprint)}");
        return (intermediate, root!);
    }

    /// <summary>
    /// Build the supervisor-bind creds using only the intermediate persisted
    /// by a prior enrollment. The device key is loaded and bound to the
    /// persisted intermediate whose public key matches it. Root is
    /// best-effort and may be null.
    /// </summary>
    public static (X509Certificate2 intermediate, X509Certificate2 root)? LoadPersistedWithKey(ILog log) {
        // Find the intermediate WHOSE pubkey matches the currently loaded
        // device key, not just any Alrolio-friendlynamed cert. Picking a cert
        // issued for another key would bind the supervisor with the wrong
        // device identity.
        var deviceKey = DeviceEnrollment.LoadOrCreateDeviceKey(log);
        // Exported once and reused as the reference for every candidate comparison.
        var currentPub = deviceKey.ExportSubjectPublicKeyInfo();
        var candidates = LoadAllIntermediates();
        if (candidates.Count == 0) {
            log.Notice("no persisted intermediate found — caller will enroll");
            return null;
        }
        // Prefer the newest cert whose pubkey exactly matches the current device key.
        X509Certificate2? intermediate = null;
        // Candidates come from both locations mixed, so the newest NotBefore wins across
        // LocalMachine and CurrentUser, not per location.
        foreach (var c in candidates.OrderByDescending(c => c.NotBefore)) {
            try {
                var certPub = c.PublicKey.ExportSubjectPublicKeyInfo();
                // Compares the full SubjectPublicKeyInfo encoding byte for byte, so the algorithm,
                // parameters and key bits must all match; a cert for the same key in another
                // encoding is skipped.
                if (certPub.AsSpan().SequenceEqual(currentPub)) { intermediate = c; break; }
            } catch { /* malformed cert — skip */ }
        }
        // A non-empty candidate list with no key match returns null, the same as having no
        // candidates, so the caller enrolls again rather than reusing a cert for another key.
        if (intermediate == null) {
            log.Notice($"persisted intermediate(s) ({candidates.Count}) don't match the current device key — "
                + "re-enrolling instead of degrading to self-signed");
            return null;
        }
        // Root is best-effort and may be absent.
        var root = LoadRoot();
        // CopyWithPrivateKey returns a new certificate bound to the device key; the store entry
        // itself stays public-only.
        var withKey = intermediate.CopyWithPrivateKey(deviceKey);
        log.Notice($"loaded key-matched intermediate (thumbprint={intermediate.Thumbprint}); root=" + (root == null ? "absent" : root.Thumbprint));
        return (withKey, root!);
    }

    private static List<X509Certificate2> LoadAllIntermediates() {
        var all = new List<X509Certificate2>();
        foreach (var loc in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser }) {
            try {
                using var store = new X509Store(StoreName.My, loc);
                store.Open(OpenFlags.ReadOnly);
                // Every FriendlyName match from both locations is collected; ordering and key
                // matching happen in the caller.
                foreach (var c in store.Certificates) {
                    if (!string.Equals(c.FriendlyName, AlrolioIntermediateFriendlyName, StringComparison.Ordinal)) continue;
                    // Public-only copy — we'll bind to the device key later
                    // with the pubkey comparison.
                    all.Add(new X509Certificate2(c.RawData));
                }
            } catch { /* store inaccessible — try next location */ }
        }
        return all;
    }

    /// <summary>Just load the persisted root cert by FriendlyName from *Root,
    /// without requiring an intermediate.</summary>
    private static X509Certificate2? LoadRoot() {
        // Also accept CurrentUser *Root (dev harness fallback).
        foreach (var loc in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser }) {
            try {
                using var store = new X509Store(StoreName.Root, loc);
                store.Open(OpenFlags.ReadOnly);
                var matches = store.Certificates
                    .Where(c => string.Equals(c.FriendlyName, AlrolioRootFriendlyName, StringComparison.Ordinal))
                    .OrderByDescending(c => c.NotBefore)
                    .ToList();
                // An empty location falls through to CurrentUser instead of returning null.
                if (matches.Count == 0) continue;
                // Returns a copy built from the raw bytes, detached from the store.
                return new X509Certificate2(matches[0].RawData);
            } catch { /* store inaccessible — try next location */ }
        }
        return null;
    }

    /// <summary>
    /// Sweep every Alrolio-issued certificate out of the LocalMachine and
    /// CurrentUser stores' My, Root, and CertificateAuthority trees, bringing
    /// the host back to a pristine enrollment state. Returns the number of
    /// certificates removed.
    /// </summary>
    /// <remarks>
    /// The match rule is intentionally broad: any cert whose FriendlyName
    /// or Subject mentions "Alrolio" is fair game.
    /// </remarks>
    public static int CleanAllAlrolioCerts(ILog log) {
        int removed = 0;
        foreach (var loc in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser }) {
            // CertificateAuthority is swept too, though Persist never writes there.
            foreach (var name in new[] { StoreName.My, StoreName.Root, StoreName.CertificateAuthority }) {
                try {
                    using var store = new X509Store(name, loc);
                    store.Open(OpenFlags.ReadWrite);
                    // The match list is materialized before removal so removing does not change
                    // the collection being enumerated.
                    var matches = store.Certificates.OfType<X509Certificate2>()
                        .Where(IsAlrolioCert)
                        .ToList();
                    foreach (var m in matches) {
                        // A failed removal is logged and skipped, so one locked cert does not stop
                        // the rest; only successful removals are counted.
                        try {
                            store.Remove(m);
                            removed++;
                            log.Notice($"removed {loc}\\{name} cert thumbprint={m.Thumbprint} ({m.Subject})");
                        } catch (Exception ex) {
                            log.Notice($"could not remove {loc}\\{name} {m.Thumbprint}: {ex.Message}");
                        }
                    }
                    store.Close();
                } catch (Exception ex) {
                    log.Notice($"skip {loc}\\{name} ({ex.Message})");
                }
            }
        }
        return removed;
    }

    private static bool IsAlrolioCert(X509Certificate2 c) {
        if (string.Equals(c.FriendlyName, AlrolioIntermediateFriendlyName, StringComparison.Ordinal)) return true;
        if (string.Equals(c.FriendlyName, AlrolioRootFriendlyName, StringComparison.Ordinal)) return true;
        // Case-insensitive substring match on FriendlyName also catches names other than the two
        // constants.
        if (c.FriendlyName.IndexOf("Alrolio", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        var subj = c.Subject;
        // Any Subject containing the vendor name matches, including certs issued by others.
        return subj.IndexOf("Alrolio", StringComparison.OrdinalIgnoreCase) >= 0
            || subj.IndexOf("O=Alrolio", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// validOnly false returns expired or untrusted certs too, so an already stored but expired
    /// cert is still treated as present.
    /// </summary>
    private static X509Certificate2? FindByThumbprint(X509Store store, string thumbprint) =>
        store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false)
            .OfType<X509Certificate2>().FirstOrDefault();
}
}
