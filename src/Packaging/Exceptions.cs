/*
 * Two message-only exceptions, separating manifest errors from package errors.
 */
namespace Xamarin.Components.Packaging {
    public class InvalidManifestException : System.Exception {
        public InvalidManifestException (string message) : base (message) { }
    }

    public class InvalidPackageException : System.Exception {
        public InvalidPackageException (string message) : base (message) { }
    }
}
