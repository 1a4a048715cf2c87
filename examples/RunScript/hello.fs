' hello.fs: a sub with return, a loop and print
sub square(n)
  return n * n
endsub

for i = 1 to 3 do
  print("square of " & i & " is " & square(i))
endfor
