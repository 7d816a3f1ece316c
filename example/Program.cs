/*
 * Start of the example: loads the plugin and runs until standard input ends.
 */
using System;
using Example;

new ExampleGame();
while (Console.ReadLine() != null) { }
