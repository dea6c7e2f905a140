/*
 * Represents a syntax that could not be built. Get, set and peek each emit an op that throws
 * InvalidOperationException with the stored message, so the failure appears only when that code
 * runs. An optional inner syntax is still built during enter.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class InvalidSyntax : TeakSyntax
	{
		readonly TeakSyntax _internalSyntax;
		readonly string _message;

		public InvalidSyntax(
			TeakSyntax internalSyntax,
			string message)
		{
			_internalSyntax = internalSyntax;
			_message = message;
		}

		public override void BuildEnter(
			TeakBytecode sb)
		{
			// The inner syntax may be null, as in EnumeratorInvokeCodegen. When it is present, its
			// full enter, get and exit code is emitted here.
			if (_internalSyntax != null)
			{
				_internalSyntax.BuildEnter(sb);
				_internalSyntax.BuildGet(sb);
				_internalSyntax.BuildExit(sb);
			}
		}

		public override void BuildGet(
			TeakBytecode sb)
		{
			sb.EmitOp(OpInvalid);
		}

		public override void BuildSet(
			TeakBytecode sb)
		{
			sb.EmitOp(OpInvalid);
		}

		public override void BuildPeek(
			TeakBytecode sb)
		{
			sb.EmitOp(OpInvalid);
		}

		void OpInvalid(
			TeakVm vm)
		{
			throw new InvalidOperationException(_message);
		}

		// serialization

		public class Serializer : Serializer<InvalidSyntax>
		{
			/// <summary>
			/// The inner syntax is read back as written, including a null.
			/// </summary>
			public override InvalidSyntax DeserializeConstructor(
				int version,
				ISerializationReader serializer)
			{
				return new InvalidSyntax(
					serializer.Read<TeakSyntax>("InternalSyntax"),
					serializer.Read<string>("Message"));
			}

			public override void SerializeConstructor(
				InvalidSyntax value,
				ISerializationWriter serializer)
			{
				serializer.Write("InternalSyntax", value._internalSyntax);
				serializer.Write("Message", value._message);
			}
		}
	}
}
