/*
 * Declares a callback contract that is handed rows one at a time as integers.
 */
namespace App;

internal interface IRowSink
{
	void Accept(int delta);
}
