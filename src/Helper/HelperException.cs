using System;

namespace LscWmi.Helper {
	// A helper failure outside the helper's protocol
	internal class HelperException : Exception {
		public HelperException(string message) : base(message) { }
	}
}
