alert('x')
