# Builds Program.exe and the i386 stand-ins into build/; `make test` runs the tests.
CC = i686-linux-gnu-gcc
CFLAGS = -O2 -Wall
B = build

all: $(B)/Program.exe $(B)/libkernel32.so $(B)/libuser32.so $(B)/libplugin.so $(B)/host

$(B)/Program.exe: src/Program.cs src/Program.csproj src/icon.ico
	dotnet build src/Program.csproj -c Release -o $(B) -nologo -v q

$(B)/lib%.so: stubs/%.c stubs/wide.h
	@mkdir -p $(B)
	$(CC) $(CFLAGS) -shared -fPIC -Wl,-soname,lib$*.so -o $@ $<

$(B)/libplugin.so: stubs/plugin.c $(B)/libuser32.so
	$(CC) $(CFLAGS) -shared -fPIC -o $@ $< -L$(B) -luser32 -Wl,-rpath,'$$ORIGIN'

$(B)/host: stubs/host.c $(B)/libkernel32.so
	$(CC) $(CFLAGS) -o $@ $< -L$(B) -lkernel32 -Wl,-rpath,'$$ORIGIN'

test: all
	bash tests/run.sh

.PHONY: all test
