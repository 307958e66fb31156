// Global usings and aliases shared by every file of the program.
