/*
 * Pairs with a phone in two calls. StartAsync creates a key pair, registers its base64 public key
 * and a desktop name with the relay, and builds the QR JSON. WaitForCompletionAsync then takes
 * that session and polls the relay until the pairing is complete. It returns the phone's key and
 * the shared item key.
 */
using TorroRa.Core.Crypto;

namespace TorroRa.Core.Net;

public sealed record PairingSession(KeyPair KeyPair, PairStartResponse Start, string QrJson);

public sealed record PairingResult(
	PairingSession Session,
	string PhonePubB64,
	byte[] ItemKey,
	string? PhoneName = null);

public sealed class PairingClient(IRelayApi api)
{
	public async Task<PairingSession> StartAsync(string relayUrl, CancellationToken ct, string? desktopName = null)
	{
		var keyPair = PocketCrypto.GenerateKeyPair();
		var pubB64 = Convert.ToBase64String(keyPair.PublicKey);
		// A null or whitespace name falls back to the machine name; otherwise it is trimmed, e.g.
		// "  Laptop " becomes "Laptop".
		var resolvedDesktopName = string.IsNullOrWhiteSpace(desktopName)
			? Environment.MachineName
			: desktopName.Trim();

		var start = await api.PairStartAsync(pubB64, resolvedDesktopName, ct);
		var qrJson = QrPayload.Build(start.PairingToken, pubB64, relayUrl, resolvedDesktopName);
		return new PairingSession(keyPair, start, qrJson);
	}

	public async Task<PairingResult> WaitForCompletionAsync(
		PairingSession session,
		TimeSpan pollInterval,
		TimeProvider time,
		CancellationToken ct)
	{
		while (!ct.IsCancellationRequested)
		{
			var status = await api.PairStatusAsync(session.Start.PairingToken, session.Start.DesktopSecret, ct);
			// A "complete" status without a phone key does not count as complete, so polling goes
			// on.
			if (status.Status == "complete" && status.PhonePubB64 is not null)
			{
				var phonePub = Convert.FromBase64String(status.PhonePubB64);
				// Without an envelope the key is derived; with one it is unwrapped. Both use the
				// same private key, phone key and pairing token.
				var itemKey = status.KeyEnvelopeB64 is null
					? PocketCrypto.DeriveItemKey(session.KeyPair.PrivateKey, phonePub, session.Start.PairingToken)
					: PocketCrypto.UnwrapKeyEnvelope(
						status.KeyEnvelopeB64,
						session.KeyPair.PrivateKey,
						phonePub,
						session.Start.PairingToken);
				return new PairingResult(session, status.PhonePubB64, itemKey, status.PhoneName);
			}

			// The wait runs on the supplied TimeProvider, and cancelling during it throws.
			await time.Delay(pollInterval, ct);
		}

		throw new OperationCanceledException(ct);
	}
}
